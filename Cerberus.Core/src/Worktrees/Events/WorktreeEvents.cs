namespace Cerberus.Core.Worktrees.Events;

/// <summary>Raised after a git worktree record has been created.</summary>
public sealed record WorktreeCreatedEvent(Guid WorktreeId, string Name, string Path);

/// <summary>Raised after a git worktree record has been removed.</summary>
public sealed record WorktreeDeletedEvent(Guid WorktreeId);

namespace Cerberus.Core.Verify.Events;

/// <summary>
/// A repository's checks changed, so the views read them again.
///
/// The checks are per repository, so this goes to every notebook of the workspace: each one reads
/// them through its own worktree, and which repository that is, is only known to it.
/// </summary>
public sealed record RepoChecksChangedEvent(Guid WorkspaceId, Guid ProjectId);

/// <summary>
/// A check's run changed state: it started, finished or was stopped.
///
/// Carries the worktree rather than leaving the reader to work it out, because the run for the
/// same check can be going in more than one worktree at once.
/// </summary>
public sealed record CheckRunChangedEvent(Guid WorktreeId, Guid CheckId);

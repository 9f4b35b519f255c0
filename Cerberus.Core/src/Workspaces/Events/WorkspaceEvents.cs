namespace Cerberus.Core.Workspaces.Events;

/// <summary>Raised after a workspace was opened; both values are null when the workspace was closed.</summary>
public sealed record WorkspaceChangedEvent(Guid? WorkspaceId, string? WorkspaceName);

/// <summary>Raised after a workspace was renamed.</summary>
public sealed record WorkspaceRenamedEvent(Guid WorkspaceId, string NewName);

/// <summary>Raised after repos were added to or removed from a workspace.</summary>
public sealed record WorkspaceReposChangedEvent(Guid WorkspaceId);

namespace Cerberus.Components.Sessions.Commands;

/// <summary>Shuts the sidecar down but keeps the worktrees on disk for later resume.</summary>
public sealed record PauseSession(Guid SessionId);

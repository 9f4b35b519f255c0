namespace Cerberus.Core.Sessions.Events;

/// <summary>
/// Raised when the sessions list loads or changes.
/// </summary>
public sealed record SessionsChangedEvent;

/// <summary>
/// Raised when agent sessions load from storage.
/// </summary>
public sealed record AgentSessionsLoadedEvent;

/// <summary>
/// Raised when an agent session is paused.
/// </summary>
public sealed record SessionPausedEvent(Guid SessionId);

/// <summary>
/// Raised when an agent's state changes without creating or pausing a session.
/// </summary>
public sealed record AgentStateChangedEvent(Guid SessionId, SessionState NewState);

/// <summary>
/// Raised when an agent session is created.
/// </summary>
public sealed record AgentSessionCreatedEvent(Guid AgentId, string Name, Guid WorktreeId, Guid? ParentSessionId = null);

/// <summary>
/// Raised when an agent kind requires user attention (e.g. permission prompt).
/// </summary>
public sealed record AgentAttentionEvent(Guid AgentId, Guid SessionId, AttentionType Type, string Reason, Guid? TaskId = null);

/// <summary>
/// Raised when an agent attention condition is resolved.
/// </summary>
public sealed record AgentAttentionClearedEvent(Guid AgentId, Guid SessionId);

/// <summary>
/// Fires after a session is soft-deleted (persisted). Triggers sidebar refresh.
/// </summary>
public sealed record SessionDeletedEvent(Guid SessionId, string Name);

/// <summary>
/// Fires before a non-recoverable cleanup for a soft-deleted session (removes terminals, worktree, branch, row).
/// Handlers tear down terminals and host cleanup; heavy disk work is background-scheduled after the persist transaction.
/// </summary>
public sealed record SessionDeletingEvent(Guid SessionId);

/// <summary>
/// Fires after a session is created (persisted). Triggers sidebar refresh.
/// </summary>
public sealed record SessionCreatedEvent(Guid SessionId, string Name);

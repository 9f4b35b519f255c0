namespace Cerberus.Core.Notifications.Events;

/// <summary>
/// The user acted on a notification that was about a session's attention: jump to that session's terminal.
/// </summary>
public sealed record AgentAttentionActivated(Guid AgentId);

/// <summary>
/// The user acted on a notification that was about a stopped run: bring it up.
/// </summary>
public sealed record RunActivated(Guid RunId);

namespace Cerberus.Core.Sessions.Events;

using System;

/// <summary>
/// Event raised when a session starts.
/// </summary>
public record SessionStartedEvent(Guid SessionId);

/// <summary>
/// Event raised when a session stops.
/// </summary>
public sealed record SessionStoppedEvent(Guid SessionId);

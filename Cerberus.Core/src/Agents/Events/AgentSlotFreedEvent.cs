namespace Cerberus.Core.Agents.Events;

/// <summary>
/// An agent finished or stopped, freeing a slot under the concurrency limit.
/// </summary>
public sealed record AgentSlotFreedEvent();

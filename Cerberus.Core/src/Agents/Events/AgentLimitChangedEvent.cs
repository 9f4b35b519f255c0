namespace Cerberus.Core.Agents.Events;

/// <summary>
/// The concurrency limit moved. Starts that found no room waiting can succeed now; we do not
/// queue the ones we refused, because a message the user sent and walked away from does not belong
/// in the agent later.
/// </summary>
public sealed record AgentLimitChangedEvent();

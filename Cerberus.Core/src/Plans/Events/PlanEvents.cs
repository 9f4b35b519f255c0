namespace Cerberus.Core.Plans.Events;

/// <summary>
/// Raised when a new plan is created.
/// </summary>
public sealed record PlanCreatedEvent(Guid PlanId, string Title);

/// <summary>
/// Raised when a plan is deleted.
/// </summary>
public sealed record PlanDeletedEvent(Guid PlanId);

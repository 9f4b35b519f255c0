namespace Cerberus.Core.Plans.Events;

/// <summary>
/// Published when a plan is updated.
/// </summary>
public sealed record PlanUpdatedEvent(
    Guid PlanId,
    string Title,
    PlanStatus OldStatus,
    PlanStatus NewStatus);

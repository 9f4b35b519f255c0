namespace Cerberus.Core.Plans.Events;

/// <summary>
/// Published when a plan is finalized and tasks are generated.
/// </summary>
public sealed record PlanFinalizedEvent(
    Guid PlanId, 
    string Title, 
    IReadOnlyList<Guid> GeneratedTaskIds);

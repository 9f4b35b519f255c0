namespace Cerberus.Core.Plans.Events;

/// <summary>
/// Published when a plan file changes on disk (create, modify, or delete).
/// </summary>
public sealed record PlanFileChangedEvent(Guid PlanId, string FilePath);

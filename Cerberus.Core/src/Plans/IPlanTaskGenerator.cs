namespace Cerberus.Core.Plans;

/// <summary>
/// Turns a plan into tasks; each run needs a project before it can become one.
/// </summary>
public interface IPlanTaskGenerator
{
    /// <summary>True when the plan has runs that still need a project resolved.</summary>
    bool HasTasksWithoutRepo(CerberusPlan plan);

    /// <summary>
    /// defaultProjectId fills in runs with no project of their own; null leaves them unresolved.
    /// </summary>
    Task<PlanGeneration> GenerateTasksFromPlanAsync(CerberusPlan plan, Guid? defaultProjectId, CancellationToken ct = default);
}

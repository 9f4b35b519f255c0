using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;

namespace Cerberus.Core.Plans;

/// <summary>
/// Result of plan generation: the tasks derived from a plan's Markdown body,
/// plus the session doing the work.
/// </summary>
public sealed record PlanGeneration(
    IReadOnlyList<CerberusTask> Tasks,
    Session Session);

namespace Cerberus.Core.Orchestration.Services;
using Cerberus.Core.Verify;

/// <summary>
/// Loop events that report the outcome of a planning request, a task's checks and a run's review.
/// </summary>
internal sealed record PlanningNeeded(System.Guid TaskId, string Reason, string Findings) : LoopEvent;
/// <summary>
/// Results arrive as one read-only list per task, so a handler sees every check for that task
/// together.
/// </summary>
internal sealed record ChecksDone(System.Guid TaskId, System.Collections.Generic.IReadOnlyList<CheckResult> Results) : LoopEvent;
internal sealed record ReviewDone(System.Guid TaskId, System.Guid RunId, TaskReview Review) : LoopEvent;

using Cerberus.Components.Agents;
using Cerberus.Components.Plans;
using Cerberus.Components.Runs;
using Cerberus.Components.Sessions;
using Cerberus.Core.Dashboard;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// Where a next step takes you.
///
/// Kept apart from <see cref="NextStepPresentation"/> because these are
/// workspace links rather than presentation.
///
/// A step that carries the session and agent it belongs to opens that agent;
/// otherwise it falls back to the matching collection page.
/// </summary>
public static class NextStepRoute
{
    /// <summary>
    /// Collection pages used when a step lacks the ids needed to open a specific agent, run,
    /// session or plan.
    /// </summary>
    private const string Agents = "/agents";
    private const string Tasks = "/tasks";
    private const string Sessions = "/sessions";
    private const string Plans = "/plans";

    /// <summary>The destination for a step.</summary>
    public static string? For(NextStep step) => step.Kind switch
    {
        NextStepKind.Approval or NextStepKind.Question =>
            step is { SessionId: { } session, AgentId: { } agent }
                ? AgentRoutes.For(session, agent, step.InRun)
                : Agents,

        NextStepKind.AgentError =>
            step is { SessionId: { } session, AgentId: { } agent }
                ? AgentRoutes.For(session, agent, step.InRun)
                : Sessions,

        // A blocked task inside a run opens the run; otherwise it opens the
        // agent it belongs to.
        NextStepKind.BlockedTask =>
            step is { InRun: true, SessionId: { } session }
                ? RunRoutes.For(session)
                : step is { SessionId: { } s, AgentId: { } a }
                    ? AgentRoutes.For(s, a)
                    : Tasks,

        NextStepKind.ReadyToLand =>
            step.SessionId is { } landing ? SessionRoutes.Land(landing, null) : Sessions,
        NextStepKind.PlanWithoutTasks or NextStepKind.DraftPlan =>
            step.PlanId is { } plan ? PlanRoutes.For(plan) : Plans,

        _ => null,
    };
}

/*
 * Forwards the agent's planning query to the session orchestrator and turns the orchestrator's
 * answer into a tool result. A null answer means no refusal, so a receipt comes back telling the
 * agent to stop. Each refusal becomes a coded failure that names why the task cannot be planned.
 */
using Cerberus.Core.Orchestration.Services;
using Cerberus.Core.Orchestration.Tools;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Orchestration.Services;

/// <summary>
/// Answers the agent's request for planning on a task: hands it to the session orchestrator and
/// turns any <see cref="PlanningRefusal"/> into a tool failure.
/// </summary>
internal sealed class NeedsPlanningHandler : IQueryHandler<NeedsPlanning, ToolResult<NeedsPlanningReceipt>>
{
    private readonly ISessionOrchestrator _orchestrator;
    public NeedsPlanningHandler(ISessionOrchestrator orchestrator) => _orchestrator = orchestrator;

    /// <summary>
    /// Missing reason or findings are passed on as empty strings, so the orchestrator always
    /// receives text. The discard arm reports every refusal other than the two named ones as not in
    /// progress.
    /// </summary>
    public async Task<ToolResult<NeedsPlanningReceipt>> Handle(NeedsPlanning message) =>
        await _orchestrator.NeedsPlanningAsync(
            message.TaskId, message.Reason ?? string.Empty, message.Findings ?? string.Empty)
            switch
        {
            // Success carries only the fixed message; no task state goes back to the agent.
            null => ToolResult<NeedsPlanningReceipt>.Success(new NeedsPlanningReceipt(Received)),

            PlanningRefusal.TaskNotFound => ToolResult<NeedsPlanningReceipt>.Failure(
                "task_not_found", $"No task has the id {message.TaskId}."),
            PlanningRefusal.NotARun => ToolResult<NeedsPlanningReceipt>.Failure(
                "not_a_run", "That task is not a run, so it cannot ask for planning."),
            _ => ToolResult<NeedsPlanningReceipt>.Failure(
                "not_in_progress", "That task is not in progress in a running session, so there is nothing to plan."),
        };

    private const string Received =
        "Received. The person will decide whether to plan it or go ahead; stop here.";
}

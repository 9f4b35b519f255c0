using System.Threading.Tasks;
using Mythetech.Framework.Infrastructure.Mcp;
using Mythetech.Framework.Infrastructure.MessageBus;
using Cerberus.Core.Orchestration.Tools;

namespace Cerberus.Core.Orchestration.Services;

/// <remarks>
/// The tool is the agent saying it is done. What lands is decided later, deterministically, from
/// what the branch holds - so this reports what it was told and nothing more.
/// </remarks>
internal sealed class FinishTaskHandler : IQueryHandler<FinishTask, ToolResult<FinishTaskReceipt>>
{
    /// <summary>
    /// Set once in the constructor and only read afterwards.
    /// </summary>
    private ISessionOrchestrator _orchestrator;

    /// <summary>
    /// Returned on every success, since the outcome is only known after the branch is checked.
    /// </summary>
    private const string Received = "Received. Cerberus is checking and merging your work; if anything "
                                  + "fails you will hear back in this conversation.";

    public FinishTaskHandler(ISessionOrchestrator orchestrator)
    {
        _orchestrator = orchestrator;
    }

    public async Task<ToolResult<FinishTaskReceipt>> Handle(FinishTask message)
    {
        // A null Summary becomes empty so the orchestrator always gets a string.
        var refusal = await _orchestrator.FinishAsync(message.TaskId, message.Summary ?? string.Empty);
        // Null means accepted; TaskNotFound gets its own code, and every other refusal is reported
        // as not_in_progress.
        return refusal switch
        {
            null => ToolResult<FinishTaskReceipt>.Success(new FinishTaskReceipt(Received)),

            FinishRefusal.TaskNotFound =>
                ToolResult<FinishTaskReceipt>.Failure("task_not_found",
                    $"No task has the id {message.TaskId}."),

            _ => ToolResult<FinishTaskReceipt>.Failure("not_in_progress",
                "That task is not in progress in a running session, so there is nothing to finish."),
        };
    }
}

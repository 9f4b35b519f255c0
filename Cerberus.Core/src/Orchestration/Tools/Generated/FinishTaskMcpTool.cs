/*
 * Exposes finish_task as an MCP tool by turning its input into a FinishTask request and sending it
 * over the message bus. Whatever ToolResult comes back, a receipt or a failure code, is passed to
 * McpToolResult.FromToolResult for the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Mythetech.Framework.Infrastructure.Mcp;
using Mythetech.Framework.Infrastructure.MessageBus;
using Cerberus.Core.Orchestration.Tools;

namespace Cerberus.Core.Orchestration.Tools.Generated;

[McpTool(Name = "finish_task", Description = "Tells Cerberus the task is complete and committed. Cerberus then checks it against the session branch and lands it; if anything fails, it says so in this conversation.")]
public sealed class FinishTaskMcpTool : IMcpTool<FinishTaskMcpInput>
{
    private readonly IMessageBus _messageBus;

    public FinishTaskMcpTool(IMessageBus messageBus)
    {
        _messageBus = messageBus;
    }

    public async Task<McpToolResult> ExecuteAsync(FinishTaskMcpInput input, CancellationToken cancellationToken = default)
    {
        var message = new FinishTask(input.TaskId, input.Summary);
        // The handler replies task_not_found for an unknown id and not_in_progress when no running
        // session has the task in progress.
        var response = await _messageBus.SendAsync<FinishTask, ToolResult<FinishTaskReceipt>>(message);
        return McpToolResult.FromToolResult(response);
    }
}

/*
 * Exposes needs_planning as an MCP tool, which the agent is told to call before changing anything.
 * Its task id, reason and findings are copied into a NeedsPlanning request and sent over the
 * message bus. The ToolResult that comes back is passed to McpToolResult.FromToolResult.
 */
using System.Threading;
using System.Threading.Tasks;
using Mythetech.Framework.Infrastructure.Mcp;
using Mythetech.Framework.Infrastructure.MessageBus;
using Cerberus.Core.Orchestration.Tools;

namespace Cerberus.Core.Orchestration.Tools.Generated;

[McpTool(Name = "needs_planning", Description = "Tells Cerberus this run needs planning before any work: it needs several branches or repos, or is much bigger than the instruction suggests. Call it before changing anything.")]
public sealed class NeedsPlanningMcpTool : IMcpTool<NeedsPlanningMcpInput>
{
    private readonly IMessageBus _messageBus;

    public NeedsPlanningMcpTool(IMessageBus messageBus)
    {
        _messageBus = messageBus;
    }

    public async Task<McpToolResult> ExecuteAsync(NeedsPlanningMcpInput input, CancellationToken cancellationToken = default)
    {
        var message = new NeedsPlanning(input.TaskId, input.Reason, input.Findings);
        // These type arguments are the same request and response pair that NeedsPlanning declares
        // in its ToolRequest attribute.
        var response = await _messageBus.SendAsync<NeedsPlanning, ToolResult<NeedsPlanningReceipt>>(message);
        return McpToolResult.FromToolResult(response);
    }
}

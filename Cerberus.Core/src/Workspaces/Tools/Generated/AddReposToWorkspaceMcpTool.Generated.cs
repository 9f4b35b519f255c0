/*
 * Exposes adding repositories as the add_repos tool. The input's workspace id and paths become an
 * AddReposToWorkspace message, which the message bus delivers as a query expecting a report
 * result. That result is then converted into the tool's reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Workspaces.Tools.Generated;

/// <summary>
/// Holds the tool's arguments: each property's attribute gives the description shown to the caller
/// and marks the argument as required.
/// </summary>
public sealed class AddReposToWorkspaceMcpInput
{
    [McpToolInput(Description = "The id of the workspace to add to, as given in the planning prompt.", Required = true)]
    public global::System.Guid WorkspaceId { get; set; }
    [McpToolInput(Description = "Absolute paths of the repository folders. A folder inside a repository adds that repository.", Required = true)]
    public string[] Paths { get; set; } = default!;
}

[McpTool(Name = "add_repos", Description = "Adds git repositories to a Cerberus workspace so its plans, tasks and agents can use them. Each path is added on its own: a refused path is reported with its reason and does not stop the others.")]
public sealed class AddReposToWorkspaceMcpTool : IMcpTool<AddReposToWorkspaceMcpInput>
{
    private readonly IMessageBus _messageBus;

    public AddReposToWorkspaceMcpTool(IMessageBus messageBus)
    {
        _messageBus = messageBus;
    }

    public async Task<McpToolResult> ExecuteAsync(AddReposToWorkspaceMcpInput input, CancellationToken cancellationToken = default)
    {
        var message = new AddReposToWorkspace(input.WorkspaceId, input.Paths);
        // The two type arguments name the query type and the result type that the bus sends and
        // awaits.
        var toolResult = await _messageBus.SendAsync<AddReposToWorkspace, ToolResult<WorkspaceReposReport>>(message);
        return McpToolResult.FromToolResult(toolResult);
    }
}

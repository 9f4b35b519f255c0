/*
 * Exposes workspace creation as the create_workspace tool. The input's name and paths become a
 * CreateWorkspaceWithRepos message, which the message bus sends as a query. The returned result is
 * converted into the tool's reply.
 */
using System.Threading;
using System.Threading.Tasks;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Workspaces.Tools.Generated;

public sealed class CreateWorkspaceWithReposMcpInput
{
    [McpToolInput(Description = "Absolute paths of the repository folders. A folder inside a repository adds that repository.", Required = true)]
    public string[] Paths { get; set; } = default!;
    [McpToolInput(Description = "The workspace's name.", Required = true)]
    public string Name { get; set; } = string.Empty;
}

[McpTool(Name = "create_workspace", Description = "Creates a Cerberus workspace and adds git repositories to it. It does not open the workspace; the person switches to it in Cerberus.")]
public sealed class CreateWorkspaceWithReposMcpTool : IMcpTool<CreateWorkspaceWithReposMcpInput>
{
    private readonly IMessageBus _messageBus;

    public CreateWorkspaceWithReposMcpTool(IMessageBus messageBus)
    {
        _messageBus = messageBus;
    }

    public async Task<McpToolResult> ExecuteAsync(CreateWorkspaceWithReposMcpInput input, CancellationToken cancellationToken = default)
    {
        // The message takes the name first, which is the reverse of the order the input declares
        // its properties.
        var message = new CreateWorkspaceWithRepos(input.Name, input.Paths);
        var toolResult = await _messageBus.SendAsync<CreateWorkspaceWithRepos, ToolResult<WorkspaceReposReport>>(message);
        return McpToolResult.FromToolResult(toolResult);
    }
}

/*
 * Creates a named workspace and fills it with repositories in two awaited steps. The name is
 * checked and trimmed, and the workspace is created first. Its new id is then used to add the
 * given paths, and the outcome becomes a success report.
 */
using Cerberus.Core.Workspaces.Tools;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Workspaces.Services;

internal sealed class CreateWorkspaceWithReposHandler
    : IQueryHandler<CreateWorkspaceWithRepos, ToolResult<WorkspaceReposReport>>
{
    private readonly IWorkspaceService _workspaces;

    public CreateWorkspaceWithReposHandler(IWorkspaceService workspaces)
    {
        _workspaces = workspaces;
    }

    public async Task<ToolResult<WorkspaceReposReport>> Handle(CreateWorkspaceWithRepos message)
    {
        // A null, empty or whitespace-only name is refused before any workspace is created.
        if (string.IsNullOrWhiteSpace(message.Name))
        {
            return ToolResult<WorkspaceReposReport>.Failure(
                "invalid_name", "Give the workspace a name.");
        }

        var workspace = await _workspaces.CreateWorkspaceAsync(message.Name.Trim());
        var outcome = await _workspaces.AddProjectsAsync(workspace.Id, message.Paths ?? Array.Empty<string>());
        return ToolResult<WorkspaceReposReport>.Success(WorkspaceReposReport.From(outcome.Value!));
    }
}

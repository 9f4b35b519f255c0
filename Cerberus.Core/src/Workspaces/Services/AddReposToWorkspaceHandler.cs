/*
 * Answers an add-repositories query by passing the workspace id and paths to the workspace service
 * and turning its outcome into a tool result.
 */
using Cerberus.Core.Workspaces.Tools;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Workspaces.Services;

internal sealed class AddReposToWorkspaceHandler
    : IQueryHandler<AddReposToWorkspace, ToolResult<WorkspaceReposReport>>
{
    private readonly IWorkspaceService _workspaces;

    public AddReposToWorkspaceHandler(IWorkspaceService workspaces)
    {
        _workspaces = workspaces;
    }

    public async Task<ToolResult<WorkspaceReposReport>> Handle(AddReposToWorkspace message)
    {
        // A null path list is sent as an empty array.
        var outcome = await _workspaces.AddProjectsAsync(
            message.WorkspaceId, message.Paths ?? Array.Empty<string>());

        // Any failure carries the code workspace_not_found with the service's own message, while
        // success builds the report from the returned value.
        return outcome.IsSuccess
            ? ToolResult<WorkspaceReposReport>.Success(WorkspaceReposReport.From(outcome.Value!))
            : ToolResult<WorkspaceReposReport>.Failure("workspace_not_found", outcome.ErrorMessage);
    }
}

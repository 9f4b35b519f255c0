using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Workspaces;

/// <summary>
/// Select for the workspace repos. Renders nothing when there is only one
/// repo, so the common case makes no noise.
/// </summary>
public partial class RepoSelect
{
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = default!;

    [Parameter] public Guid Value { get; set; }
    [Parameter] public EventCallback<Guid> ValueChanged { get; set; }
    [Parameter] public string Label { get; set; } = "Repo";

    private IReadOnlyList<WorkspaceProject> _repos = Array.Empty<WorkspaceProject>();

    protected override async Task OnParametersSetAsync()
    {
        // With no current workspace this yields an empty list. In that case no default is pushed
        // and Value is left as is.
        _repos = WorkspaceService.CurrentWorkspace?.Projects
            .OrderBy(p => p.Order).ToList()
                 ?? new List<WorkspaceProject>();

        // Default to the first repo when the bound value is unset or stale.
        if (_repos.Count > 0 && _repos.All(r => r.Id != Value))
        {
            // The default goes out through ValueChanged rather than being assigned, so the parent
            // stays the owner. This also happens with a single repo, even though nothing is
            // rendered.
            await ValueChanged.InvokeAsync(_repos[0].Id);
        }
    }
}

using Cerberus.Components.Theme;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Workspaces.Events;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Workspaces;

public partial class WorkspaceReposPanel : ComponentConsumer<WorkspaceChangedEvent, WorkspaceReposChangedEvent>
{
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = default!;

    /// <summary>
    /// The list is rebuilt and re-sorted on every read. With no current workspace, it yields an
    /// empty list instead of null.
    /// </summary>
    private IReadOnlyList<WorkspaceProject> Repos =>
        WorkspaceService.CurrentWorkspace?.Projects.OrderBy(p => p.Order).ToList() ?? new();

    protected override Task Consume(WorkspaceChangedEvent message, CancellationToken cancellationToken)
    {
        // InvokeAsync runs the re-render on the component's render context, because bus messages
        // may arrive off that context.
        return InvokeAsync(StateHasChanged);
    }

    protected override Task Consume(WorkspaceReposChangedEvent message, CancellationToken cancellationToken)
    {
        return InvokeAsync(StateHasChanged);
    }
}

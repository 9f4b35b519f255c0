/*
 * Lists worktrees: a page header that links back to the dashboard, with the worktrees panel
 * beneath it. When the component initializes, it checks whether a workspace is open. If none is,
 * it navigates to the root route as a new history entry, because replace is false.
 */
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Components.Worktrees;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cerberus.Components.Pages;

[Route("/worktrees")]
public class Worktrees : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "worktrees-page cerberus-page");

        builder.OpenComponent<CerberusPageHeader>(2);
        builder.AddComponentParameter(3, "Title", "Worktrees");
        builder.AddComponentParameter(4, "BackRoute", "/dashboard");
        builder.AddComponentParameter(5, "BackTooltip", "Back to dashboard");
        builder.CloseComponent();

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "worktrees-body");
        builder.OpenComponent<WorktreesPanel>(8);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Checked once per instance at initialization; closing the workspace later does not
        // redirect this page.
        if (!WorkspaceService.HasOpenWorkspace)
            NavigationManager.NavigateTo("/", replace: false, forceLoad: false);
    }
}

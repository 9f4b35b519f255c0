/*
 * Page for one worktree, reached by two routes that differ only in the last segment: /changes
 * shows a diff against the base branch and /checks shows the check list. The active tab is not a
 * parameter; it is read from the current URL on each render. For that reason the page re-renders
 * on every LocationChanged, and it detaches that handler in Dispose. Each time parameters are set,
 * the worktree is looked up by id, a diff request is built from its path and base branch, and its
 * name is recorded. Until the first lookup finishes, only the empty page container renders.
 */
using System;
using System.Threading.Tasks;
using Cerberus.Components.Diffs;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Components.Verify;
using Cerberus.Components.Worktrees;
using Cerberus.Core.Diffs;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Mythetech.Framework.Components.Buttons;
using MudBlazor;

namespace Cerberus.Components.Pages;

[Route("/worktrees/{WorktreeId:guid}/changes")]
[Route("/worktrees/{WorktreeId:guid}/checks")]
public class WorktreeChanges : ComponentBase, IDisposable
{
    [Parameter] public Guid WorktreeId { get; set; }

    [Inject] private IWorktreeService WorktreeService { get; set; } = default!;
    [Inject] private WorktreeNames WorktreeNames { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    private Worktree? _worktree;
    private DiffRequest? _request;
    private bool _loaded;
    /// <summary>
    /// The base-relative path ends in "/checks" only on the second route; the comparison ignores
    /// case, so "/CHECKS" also selects the checks tab.
    /// </summary>
    private bool ShowingChecks => Navigation.ToBaseRelativePath(Navigation.Uri).EndsWith("/checks", StringComparison.OrdinalIgnoreCase);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "worktree-changes-page cerberus-page");

        // Not-found shows only after a lookup has completed; before that neither branch runs, so
        // the empty state does not flash while loading.
        if (_loaded && _worktree == null)
        {
            builder.OpenComponent<CerberusEmptyState>(2);
            builder.AddComponentParameter(3, "Icon", CerberusIcons.Worktree);
            builder.AddComponentParameter(4, "Title", "Worktree not found");
            builder.AddComponentParameter(5, "Description", "Worktrees are tracked while Cerberus runs. Open it again from the Worktrees page.");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(empty =>
            {
                empty.OpenComponent<MtButton>(7);
                empty.AddComponentParameter(8, "Variant", Variant.Outlined);
                empty.AddComponentParameter(9, "Href", "/worktrees");
                empty.AddAttribute(10, "ChildContent", (RenderFragment)(label => label.AddContent(11, "Back to Worktrees")));
                empty.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else if (_worktree != null)
        {
            // Copied to a local so the render fragments below capture this worktree instead of
            // reading the field when they run.
            var worktree = _worktree;

            builder.OpenComponent<CerberusPageHeader>(12);
            builder.AddComponentParameter(13, "Title", worktree.Name);
            builder.AddComponentParameter(14, "Icon", CerberusIcons.Diff);
            builder.AddComponentParameter(15, "BackRoute", "/worktrees");
            builder.AddComponentParameter(16, "BackTooltip", "Back to worktrees");
            builder.CloseComponent();

            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "worktree-changes-branches");
            builder.OpenComponent<MudIcon>(19);
            builder.AddComponentParameter(20, "Icon", CerberusIcons.GitBranch);
            builder.AddComponentParameter(21, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(22, "\r\n            ");
            builder.OpenElement(23, "span");
            builder.AddContent(24, worktree.Branch);
            builder.CloseElement();
            builder.AddMarkupContent(25, "\r\n            <span class=\"worktree-changes-muted\">compared with</span>\r\n            ");
            builder.OpenElement(26, "span");
            builder.AddContent(27, worktree.BaseBranch);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "worktree-review-tabs");

            builder.OpenComponent<MtButton>(30);
            // The two tab buttons mirror each other: the active tab is Filled and the other is
            // Text.
            builder.AddComponentParameter(31, "Variant", ShowingChecks ? Variant.Text : Variant.Filled);
            builder.AddComponentParameter(32, "Size", Size.Small);
            // Following this link changes the URL, and OnLocationChanged re-renders so the tab
            // styling and body follow.
            builder.AddComponentParameter(33, "Href", WorktreeRoutes.Changes(worktree.Id));
            builder.AddComponentParameter(34, "StartIcon", CerberusIcons.Diff);
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(label => label.AddContent(36, "Changes")));
            builder.CloseComponent();

            builder.AddMarkupContent(37, "\r\n            ");

            builder.OpenComponent<MtButton>(38);
            builder.AddComponentParameter(39, "Variant", ShowingChecks ? Variant.Filled : Variant.Text);
            builder.AddComponentParameter(40, "Size", Size.Small);
            builder.AddComponentParameter(41, "Href", WorktreeRoutes.Checks(worktree.Id));
            builder.AddComponentParameter(42, "StartIcon", CerberusIcons.Checks);
            builder.AddAttribute(43, "ChildContent", (RenderFragment)(label =>
            {
                label.AddMarkupContent(44, "\r\n                Checks");
                label.OpenComponent<CheckSummaryLabel>(45);
                label.AddComponentParameter(46, "Worktree", worktree);
                label.CloseComponent();
            }));
            builder.CloseComponent();

            builder.CloseElement();

            if (ShowingChecks)
            {
                // The checks tab receives the whole worktree, while the changes tab receives only
                // the prebuilt diff request.
                builder.OpenComponent<CheckList>(47);
                builder.AddComponentParameter(48, "Worktree", worktree);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<DiffViewer>(49);
                // Non-null here, because the request is built whenever the worktree is found.
                builder.AddComponentParameter(50, "Request", _request);
                builder.CloseComponent();
            }
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Navigation.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// Only re-renders; the worktree is not looked up again on a location change.
    /// </summary>
    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => StateHasChanged();

    protected override async Task OnParametersSetAsync()
    {
        // Runs on every parameter set, including a change of WorktreeId, so the shown worktree
        // follows the route id.
        _worktree = await WorktreeService.GetWorktreeAsync(WorktreeId);
        _request = _worktree == null
            ? null
            : new DiffRequest(_worktree.Path, _worktree.BaseBranch, IncludeWorkingTree: true);
        // Only a found worktree is recorded.
        if (_worktree != null)
            WorktreeNames.Record(_worktree);
        // Set after the first lookup and never cleared, so a later lookup that returns null shows
        // not-found at once.
        _loaded = true;
    }

    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
    }
}

using Cerberus.Components.Theme;
using Cerberus.Core.Sessions;
using Cerberus.Core.Verify;
using Cerberus.Core.Verify.Events;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Worktrees.Events;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Worktrees;

public partial class WorktreesPanel : ComponentConsumer<WorktreeCreatedEvent, WorktreeDeletedEvent, CheckRunChangedEvent, RepoChecksChangedEvent>
{
    [Inject] private ISessionManager SessionManager { get; set; } = null!;
    [Inject] private WorktreeNames WorktreeNames { get; set; } = null!;
    [Inject] private ICheckRunner Runner { get; set; } = null!;
    [Inject] private ICheckService Checks { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = null!;
    [Inject] private IWorktreeService WorktreeService { get; set; } = null!;

    private bool _isLoading = true;
    private IReadOnlyList<Worktree> _worktrees = Array.Empty<Worktree>();
    private List<WorktreeGroup> _groupedWorktrees = new();
    // Verify snapshots per worktree (repo-level checks × results), recomputed on refresh and
    // when a check run or check config changes.
    private Dictionary<Guid, CheckSummary> _summaries = new();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // The spinner is shown before the awaits. The finally block clears it even if listing or
        // loading summaries throws.
        _isLoading = true;
        StateHasChanged();

        try
        {
            // Statuses are read from git afresh, so they follow the worktrees' real state.
            foreach (var wt in await WorktreeService.ListWorktreesAsync())
                await WorktreeService.RefreshStatusAsync(wt.Id);
            _worktrees = await WorktreeService.ListWorktreesAsync();

            // Record names from the snapshot we already hold to avoid a second store read.
            foreach (var wt in _worktrees)
                WorktreeNames.Record(wt);
            await LoadSummariesAsync();
            GroupWorktrees();
        }
        finally
        {
            _isLoading = false;
            StateHasChanged();
        }
    }

    // Loads workspace repo checks + results once and builds a CheckSummary per worktree
    // (repo-level checks × results), the row's source of truth.
    private async Task LoadSummariesAsync()
    {
        var checks = await Checks.GetWorkspaceChecksAsync();
        var results = await Checks.GetWorkspaceResultsAsync();
        // Worktrees and worktree IDs are unique, so ToDictionary never meets a duplicate key. A
        // worktree whose project has no checks still gets a summary from empty sequences.
        _summaries = _worktrees.ToDictionary(
            w => w.Id,
            w => CheckSummary.From(
                checks.Where(c => c.ProjectId == w.ProjectId),
                results.Where(r => r.WorktreeId == w.Id),
                Runner.IsRunningAny(w.Id)));
    }

    // Check run / config subscriptions refresh summaries without re-listing worktrees.
    private async Task RefreshSummariesAsync()
    {
        await LoadSummariesAsync();
        StateHasChanged();
    }

    // Groups worktrees by owning repo/project (ordered by repo name, with the newest
    // changes first within each group).
    private void GroupWorktrees()
    {
        var workspace = WorkspaceService.CurrentWorkspace;
        var projects = workspace?.Projects ?? new List<WorkspaceProject>();

        _groupedWorktrees = _worktrees
            .GroupBy(w => w.ProjectId)
            .Select(g =>
            {
                // Projects missing from the current workspace, or a null workspace, fall back to
                // "Unknown repo". Several such projects then sort under the same label.
                var project = projects.FirstOrDefault(p => p.Id == g.Key);
                var name = project?.Name ?? "Unknown repo";
                return new WorktreeGroup(g.Key, name,
                    g.OrderByDescending(w => w.LastModified).ToList());
            })
            .OrderBy(g => g.ProjectName)
            .ToList();
    }

    private async Task DeleteWorktreeAsync(Worktree worktree)
    {
        // Read afresh: the worktree may have changed since the list was loaded.
        await WorktreeService.RefreshStatusAsync(worktree.Id);
        var hasChanges = (await WorktreeService.GetWorktreeAsync(worktree.Id))?.Status == WorktreeStatus.HasChanges;
        var message = hasChanges
            ? $"This worktree has uncommitted changes. Are you sure you want to delete '{worktree.Name}'?"
            : $"Are you sure you want to delete worktree '{worktree.Name}'?";

        // The confirm label switches to "Force Delete" so the user sees that uncommitted changes
        // will be discarded.
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Worktree",
            message,
            hasChanges ? "Force Delete" : "Delete",
            cancelText: "Cancel");

        // The message box returns a nullable bool. Dismissing it without a button yields null,
        // which is treated the same as Cancel.
        if (confirmed == true)
        {
            // A dirty worktree is deleted with force, matching the "Force Delete" button. The list
            // is refreshed by the WorktreeDeletedEvent handler, not here.
            await WorktreeService.DeleteWorktreeAsync(worktree.Id, force: hasChanges);
        }
    }

    private void ViewDiff(Worktree worktree)
    {
        NavigationManager.NavigateTo(WorktreeRoutes.Changes(worktree.Id));
    }

    /// <summary>
    /// Only Running sessions count as live. This is evaluated per row on every render,
    /// so a session status change shows only after the next render.
    /// </summary>
    private bool IsLiveSessionWorktree(Worktree worktree) =>
        SessionManager.GetSessions().Any(s =>
            s.Repos.Any(repo => repo.WorktreeId == worktree.Id) &&
            s.Status is SessionStatus.Running);

    private void ViewChecks(Worktree worktree)
    {
        NavigationManager.NavigateTo(WorktreeRoutes.Checks(worktree.Id));
    }

    /// <summary>
    /// Bus messages can arrive off the renderer's sync context, so the refresh is marshalled
    /// through InvokeAsync.
    /// </summary>
    protected override Task Consume(WorktreeCreatedEvent message, CancellationToken ct)
        => InvokeAsync(RefreshAsync);

    protected override Task Consume(WorktreeDeletedEvent message, CancellationToken ct)
        => InvokeAsync(RefreshAsync);

    /// <summary>
    /// Check events reload summaries only. The worktree list and grouping stay as they were until a
    /// worktree event or a manual refresh.
    /// </summary>
    protected override Task Consume(CheckRunChangedEvent message, CancellationToken ct)
        => InvokeAsync(RefreshSummariesAsync);

    protected override Task Consume(RepoChecksChangedEvent message, CancellationToken ct)
        => InvokeAsync(RefreshSummariesAsync);

    private record WorktreeGroup(Guid ProjectId, string ProjectName, List<Worktree> Worktrees);
}

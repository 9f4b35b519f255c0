/*
 * Shows the workspace's worktrees in a side panel: on first load, and again whenever a worktree
 * created or deleted message arrives, it asks the worktree service to refresh each worktree's
 * status, lists them again, sorts them and re-renders. Each row's icon and colour come from the
 * worktree's status.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Worktrees.Events;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.HoverStack;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Worktrees;

/// <summary>
/// Side panel showing the worktree list.
/// </summary>
public partial class WorktreesSidePanel : ComponentConsumer<WorktreeCreatedEvent, WorktreeDeletedEvent>
{
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = default!;
    [Inject] private IWorktreeService WorktreeService { get; set; } = default!;

    [Parameter] public EventCallback<Worktree> OnDelete { get; set; }

    /// <summary>
    /// Starts true, so the first render shows the loading state before the first refresh ends.
    /// </summary>
    private bool _isLoading = true;
    private IReadOnlyList<Worktree> _worktrees = Array.Empty<Worktree>();

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        _isLoading = true;
        StateHasChanged();

        try
        {
            // Each status is refreshed in turn before the list is read again, so the sort and the
            // icons use the new statuses; the first listing only supplies the ids.
            foreach (var worktree in await WorktreeService.ListWorktreesAsync())
                await WorktreeService.RefreshStatusAsync(worktree.Id);
            var allWorktrees = await WorktreeService.ListWorktreesAsync();
            // Active and HasChanges sort first because true orders above false when descending,
            // then newest LastModified first. The markup shows only the first five, so this order
            // decides which ones appear.
            _worktrees = allWorktrees
                .OrderByDescending(w => w.Status == WorktreeStatus.Active || w.Status == WorktreeStatus.HasChanges)
                .ThenByDescending(w => w.LastModified)
                .ToList();
        }
        finally
        {
            // Runs even when the service throws, so the panel leaves its loading state; the
            // exception still reaches the caller.
            _isLoading = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Any status not matched falls back to the plain worktree icon, and GetStatusColor falls back
    /// to Default.
    /// </summary>
    private string GetStatusIcon(Worktree worktree) => worktree.Status switch
    {
        WorktreeStatus.Active => CerberusIcons.Running,
        WorktreeStatus.Idle => CerberusIcons.Idle,
        WorktreeStatus.HasChanges => CerberusIcons.Diff,
        WorktreeStatus.HasConflicts => CerberusIcons.Warning,
        WorktreeStatus.Merged => CerberusIcons.Merge,
        WorktreeStatus.Deleted => CerberusIcons.Delete,
        _ => CerberusIcons.Worktree
    };

    private Color GetStatusColor(Worktree worktree) => worktree.Status switch
    {
        WorktreeStatus.Active => Color.Success,
        WorktreeStatus.Idle => Color.Info,
        WorktreeStatus.HasChanges => Color.Warning,
        WorktreeStatus.HasConflicts => Color.Error,
        WorktreeStatus.Merged => Color.Primary,
        WorktreeStatus.Deleted => Color.Default,
        _ => Color.Default
    };

    /// <summary>
    /// InvokeAsync runs the refresh on the component's dispatcher, since StateHasChanged must not
    /// be called from whatever thread delivers the message.
    /// </summary>
    protected override Task Consume(WorktreeCreatedEvent message, CancellationToken ct)
        => InvokeAsync(RefreshAsync);

    protected override Task Consume(WorktreeDeletedEvent message, CancellationToken ct)
        => InvokeAsync(RefreshAsync);
}

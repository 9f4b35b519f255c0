/*
 * Shows a summary of a worktree's checks, built from the project's check list, the worktree's
 * results and whether the runner is busy with that worktree. It loads when parameters are set and
 * reloads on bus events, ignoring events for other worktrees or projects.
 */
using Cerberus.Core.Verify;
using Cerberus.Core.Verify.Events;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Verify;

/// <summary>
/// A worktree's check summary label. It observes the check store and the
/// check runner, and reloads whenever either changes.
/// </summary>
public partial class CheckSummaryLabel : ComponentConsumer<CheckRunChangedEvent, RepoChecksChangedEvent>
{
    [Inject] private ICheckRunner Runner { get; set; } = default!;
    [Inject] private ICheckService Checks { get; set; } = default!;

    [Parameter, EditorRequired] public Worktree Worktree { get; set; } = null!;

    private CheckSummary? _summary;

    protected override Task OnParametersSetAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        var checks = await Checks.GetChecksAsync(Worktree.ProjectId);
        var results = await Checks.GetResultsAsync(Worktree.Id);
        // The running flag is read only at load time, so the summary changes only when another
        // load happens.
        _summary = CheckSummary.From(checks, results, Runner.IsRunningAny(Worktree.Id));
    }

    private async Task RefreshAsync()
    {
        await LoadAsync();
        // A bus event is not a Blazor lifecycle step, so the re-render is requested here; the
        // parameter path renders on its own.
        StateHasChanged();
    }

    protected override Task Consume(CheckRunChangedEvent message, CancellationToken ct)
    {
        return message.WorktreeId == Worktree.Id ? RefreshAsync() : Task.CompletedTask;
    }

    protected override Task Consume(RepoChecksChangedEvent message, CancellationToken ct)
    {
        return message.ProjectId == Worktree.ProjectId ? RefreshAsync() : Task.CompletedTask;
    }
}

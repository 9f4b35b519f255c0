using Cerberus.Components.Runs;
using Cerberus.Components.Sessions;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Runs;
using Mythetech.Agents.Components.Transcript;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Pages;

/// <summary>
/// The global runs list, at /runs — every run Cerberus knows about, grouped by task, each row
/// opening that run's console. Filtering is client-side over the loaded list.
/// </summary>
public partial class RunsPage : ComponentBase, IDisposable
{
    private bool _showAll;

    [Inject] private RunsState State { get; set; } = null!;

    /// <summary>
    /// Recomputed on every access, so the filter is applied fresh each render.
    /// </summary>
    private IReadOnlyList<RunSummary> Visible => State.Runs
        .Where(run => _showAll || RunStatusText.IsActive(run.Status))
        .ToList();

    private IReadOnlyList<RunGroup> VisibleGroups => RunGroup.Of(Visible);

    protected override async Task OnInitializedAsync()
    {
        // Subscribe before loading so a change raised during LoadAsync still triggers a render;
        // Dispose removes this handler.
        State.StateChanged += OnStateChanged;
        await State.LoadAsync();
    }

    /// <summary>
    /// StateChanged can fire off the render thread, so the re-render is marshalled through
    /// InvokeAsync rather than calling StateHasChanged directly.
    /// </summary>
    private void OnStateChanged() => InvokeAsync(StateHasChanged);

    private static string Started(RunSummary summary)
    {
        // Runs not yet started fall back to their creation time, so every row shows a time.
        DateTime started = summary.Run.StartedAt ?? summary.Run.CreatedAt;
        return started.ToLocalTime().ToString("g");
    }

    private static string Duration(RunSummary summary)
    {
        DateTime started = summary.Run.StartedAt ?? summary.Run.CreatedAt;
        // An unfinished run measures up to now, so its duration grows on each re-render.
        DateTime ended = summary.Run.CompletedAt ?? DateTime.UtcNow;
        return SessionDuration.Format(ended - started);
    }

    /// <summary>Where a delivered run landed — a branch name or PR URL — or null when it didn't.</summary>
    private static string? LandedTo(RunSummary summary)
        => summary.Run.RepoFor(summary.Task?.TargetProjectId)?.Landing?.LandedTo;

    public void Dispose() => State.StateChanged -= OnStateChanged;
}

/*
 * Shows only the active runs from a shared runs state, regrouping them each time that state raises
 * its change event and re-rendering, and releases that subscription in Dispose.
 */
using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Runs;

public partial class RunsPanel : IDisposable
{
    [Inject]
    private RunsState State { get; set; } = default!;

    private IReadOnlyList<RunGroup> _groups = Array.Empty<RunGroup>();

    protected override async Task OnInitializedAsync()
    {
        // Subscribing before the load lets a change raised during it reach the panel.
        State.StateChanged += OnStateChanged;
        Regroup();
        await State.LoadAsync();
    }

    private void OnStateChanged()
    {
        Regroup();
        // InvokeAsync moves the re-render onto the renderer's context, since the event may fire
        // from another thread.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The panel shows the active runs only, grouped for display.
    /// </summary>
    private void Regroup() =>
        _groups = RunGroup.Of(State.Runs.Where(run => RunStatusText.IsActive(run.Status)));

    public void Dispose()
    {
        State.StateChanged -= OnStateChanged;
    }
}

using MudBlazor;

namespace Cerberus.Components.Shared;

/// <summary>
/// Shared render/edit mode for any visible Markdown surface.
/// </summary>
public sealed class MarkdownViewState
{
    public MarkdownViewMode Mode { get; private set; } = MarkdownViewMode.View;

    public event Action? ModeChanged;

    public void SetMode(MarkdownViewMode mode)
    {
        // Setting the current mode again raises no ModeChanged event.
        if (Mode == mode)
            return;

        Mode = mode;
        NotifyModeChanged();
    }

    public void Toggle()
    {
        // Flips between View and Edit only, through SetMode so listeners are notified.
        SetMode(Mode == MarkdownViewMode.View ? MarkdownViewMode.Edit : MarkdownViewMode.View);
    }

    private void NotifyModeChanged() => ModeChanged?.Invoke();
}

using MudBlazor;

namespace Cerberus.Components.Shared;

/// <summary>
/// Shared render/edit mode for any visible Markdown surface.
/// </summary>
public sealed class MarkdownViewState
{
    public MarkdownViewMode Mode { get; private set; } = MarkdownViewMode.Rendered;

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
        // Flips between Rendered and Source only, through SetMode so listeners are notified.
        SetMode(Mode == MarkdownViewMode.Rendered ? MarkdownViewMode.Source : MarkdownViewMode.Rendered);
    }

    private void NotifyModeChanged() => ModeChanged?.Invoke();
}

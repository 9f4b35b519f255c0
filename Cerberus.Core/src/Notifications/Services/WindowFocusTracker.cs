namespace Cerberus.Core.Notifications.Services;

/// <summary>
/// Whether the app window is focused, tracked from the toolkit's window-activation events. Defaults to
/// focused, so that before the first event arrives no notification is shown.
/// </summary>
public sealed class WindowFocusTracker : IWindowFocusState
{
    // Event handlers run on the UI thread; the volatile field is a belt for the read from a consumer.
    private volatile bool _isFocused = true;

    /// <summary>
    /// The default of true means nothing is shown until the toolkit has reported a deactivation at
    /// least once.
    /// </summary>
    public bool IsFocused => _isFocused;

    public void MarkFocused() => _isFocused = true;
    public void MarkUnfocused() => _isFocused = false;
}

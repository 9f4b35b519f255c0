namespace Cerberus.Core.Notifications;

/// <summary>
/// Whether the Cerberus window has the OS focus right now. Native notifications are
/// gated on the window being away because the spec already covers it: with the app open,
/// the attention tray surfaces the same thing in a context the user is looking at, and a
/// native notification on top of that is noise.
///
/// Pulled out as its own interface rather than threaded through the notifier so the rule
/// stays checkable without a window.
/// </summary>
public interface IWindowFocusState
{
    /// <summary>
    /// Read at the moment a native notification would be sent; when true the attention tray already
    /// covers it.
    /// </summary>
    bool IsFocused { get; }
}

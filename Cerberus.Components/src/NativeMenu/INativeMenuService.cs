using System.Threading.Channels;

namespace Cerberus.Components.NativeMenu;

/// <summary>
/// Owns the native menu and surfaces menu item clicks through a channel that Blazor
/// code subscribes to.
/// </summary>
public interface INativeMenuService
{
    /// <summary>True once the native menu is active.</summary>
    bool IsActive { get; }

    /// <summary>Channel of MenuItemIds clicked in the native menu.</summary>
    ChannelReader<string> MenuItemClicks { get; }

    /// <summary>
    /// Attaches to the desktop menu bar and converts it into a native menu.
    /// </summary>
    void Initialize(object menuBar);

    /// <summary>
    /// itemId is one of the MenuItemIds values; the item keeps its place, only its state changes.
    /// </summary>
    void SetItemEnabled(string itemId, bool enabled);

    /// <summary>
    /// For toggle items such as the rendered markdown view.
    /// </summary>
    void SetItemChecked(string itemId, bool isChecked);

    /// <summary>
    /// Replaces the Sessions group's per-workspace submenu entries.
    /// </summary>
    void RebuildSessionsMenu(IReadOnlyList<NativeSessionMenuData> sessions);
}

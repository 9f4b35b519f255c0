namespace Cerberus.Components.NativeMenu;

/// <summary>
/// Routes a native menu item click into the app's command pipeline.
/// </summary>
public interface INativeMenuCommandDispatcher
{
    /// <summary>
    /// itemId is one of the MenuItemIds values.
    /// </summary>
    Task HandleMenuItemClickAsync(string itemId);
}

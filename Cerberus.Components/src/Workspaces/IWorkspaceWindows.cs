namespace Cerberus.Components.Workspaces;

/// <summary>
/// Routes per-workspace windows on platforms with more than one app window.
/// <see cref="TryActivateOwner"/> focuses the window that already shows a workspace, and
/// <see cref="OpenInNewWindowAsync"/> opens a window for a workspace.
/// </summary>
public interface IWorkspaceWindows
{
    /// <summary>
    /// False when no other window shows the workspace, so the caller can open one instead.
    /// </summary>
    bool TryActivateOwner(Guid workspaceId);

    /// <summary>
    /// Opens a separate window rather than switching this one.
    /// </summary>
    Task OpenInNewWindowAsync(Guid workspaceId);

    /// <summary>Brings this window forward.</summary>
    void ActivateThisWindow();
}

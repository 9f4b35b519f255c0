namespace Cerberus.Core.Runs.CommandLine;

/// <summary>
/// Opens or raises a Cerberus window on a given workspace.
///
/// Platform-specific by design: what "open a new window" means is a desktop concern, and
/// Core should not reach for Photino all over again. The one implementation lives beside
/// the Photino host; it reuses the window the shared instance was already showing when
/// there is one, since a second process has nothing to show for itself.
/// </summary>
public interface IWindowLauncher
{
    /// <summary>Best-effort: a launch that finds no room for a window logs and carries on rather than throwing.</summary>
    void OpenWorkspace(Guid workspaceId);
}

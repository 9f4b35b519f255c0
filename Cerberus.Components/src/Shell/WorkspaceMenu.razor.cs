using System.Linq;
using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Core.Workspaces;
using Mythetech.Framework.Infrastructure.MessageBus;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shell;

/// <summary>
/// Status-bar control for the current workspace. Clicking opens a menu showing
/// the open workspace, the other known workspaces (click to open one), and an
/// action to create a new workspace.
/// </summary>
public partial class WorkspaceMenu : ComponentBase
{
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = null!;
    [Inject] private IMessageBus MessageBus { get; set; } = null!;

    /// <summary>Name of the current workspace, when one is open.</summary>
    [Parameter] public string? WorkspaceName { get; set; }

    /// <summary>Whether a workspace is currently open; when false the app runs
    /// on an automatic in-memory workspace.</summary>
    [Parameter] public bool HasOpenWorkspace { get; set; }

    /// <summary>
    /// WorkspaceName is shown only when HasOpenWorkspace is true, so a stale name is never
    /// displayed otherwise.
    /// </summary>
    private string Label => HasOpenWorkspace ? "Workspace: " + WorkspaceName : "No workspace loaded";

    private IReadOnlyList<Workspace> _others = Array.Empty<Workspace>();

    // Refresh the list of other known workspaces as the menu opens.
    private async Task OnOpenChangedAsync(bool open)
    {
        // Only opening reloads the list; closing keeps the last result.
        if (!open)
            return;

        // A null id means no workspace is open, so every known workspace is listed as another.
        var openId = WorkspaceService.CurrentWorkspace?.Id;
        var all = await WorkspaceService.GetWorkspacesAsync();
        // Excludes the open workspace and lists the most recently opened first.
        _others = all.Where(w => openId is null || w.Id != openId.Value)
                     .OrderByDescending(w => w.LastOpenedAt)
                     .ToList();
    }
}

using Cerberus.Core.Common;
using Cerberus.Core.Projects;
using MudBlazor;
using Mythetech.Framework.Components.Dialogs;

namespace Cerberus.Components.Workspaces;

/// <summary>
/// Asks to initialize a git repository in a folder.
/// </summary>
public static class GitInitOffer
{
    /// <summary>
    /// Prompts to initialize git in <paramref name="folder"/>. Returns the init
    /// result, or null if the user declines. Callers decide whether declining
    /// should block what comes next.
    /// </summary>
    public static async Task<Result?> RunAsync(IDialogService dialogs, IProjectService projects, string folder)
    {
        // The folder path appears verbatim in the prompt text.
        var confirmed = await dialogs.ShowMessageBoxAsync(
            "Not a git repository",
            $"{folder} is not in a git repository. Initialize one here?",
            yesText: "Initialize",
            cancelText: "Cancel");

        // The message box returns a nullable bool, and it is null when dismissed. Only an explicit
        // Initialize runs init. Cancel and dismissal both return null without touching the folder.
        return confirmed == true
            ? await projects.InitRepositoryAsync(folder)
            : null;
    }
}

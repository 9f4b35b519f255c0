/*
 * Fixes the string ids that tie each native menu item to the app's commands, grouped by top-level
 * menu, plus the actions a per-workspace Sessions submenu entry can take. A click comes back as
 * one of these strings, through the native menu service's channel and the dispatcher's
 * string-taking handler. Each value must therefore stay distinct and match the id the menu item
 * was built with.
 */
namespace Cerberus.Components.NativeMenu;

/// <summary>
/// Ids correlating native menu item clicks with the app's command vocabulary.
/// </summary>
public static class MenuItemIds
{
    // App
    public const string AppAbout = "app.about";
    public const string AppSettings = "app.settings";
    public const string AppCheckForUpdates = "app.checkForUpdates";

    // File
    public const string FileOpenFolder = "file.openFolder";
    public const string FileNewRun = "file.newRun";
    public const string FileNewSession = "file.newSession";
    public const string FileNewPlan = "file.newPlan";
    public const string FileNewTask = "file.newTask";
    public const string FileNewWorktree = "file.newWorktree";
    public const string FileSave = "file.save";
    public const string FileReload = "file.reload";
    public const string FileGenerateTasks = "file.generateTasks";

    // View
    public const string ViewDashboard = "view.dashboard";
    public const string ViewRuns = "view.runs";
    public const string ViewSessions = "view.sessions";
    public const string ViewTasks = "view.tasks";
    public const string ViewPlans = "view.plans";
    public const string ViewWorktrees = "view.worktrees";
    public const string ViewAgents = "view.agents";
    public const string ViewWorkspace = "view.workspace";
    public const string ViewRenderedMarkdown = "view.renderedMarkdown";

    // Workspace
    public const string WorkspaceNew = "workspace.new";
    public const string WorkspaceOpen = "workspace.open";
    public const string WorkspaceAddFolder = "workspace.addFolder";
    public const string WorkspaceRename = "workspace.rename";
    public const string WorkspaceClose = "workspace.close";

    // Sessions
    public const string SessionsAll = "sessions.all";

    // Help
    public const string HelpReportIssue = "help.reportIssue";
    public const string HelpLicense = "help.license";
}

/// <summary>What a per-workspace submenu entry acts on.</summary>
public enum SessionMenuAction
{
    /// <summary>
    /// Member order sets the underlying values: Open is 0 and Delete is 6. Inserting a member
    /// shifts every later value.
    /// </summary>
    Open,
    Start,
    Resume,
    Pause,
    AddTasks,
    ReviewAndLand,
    Delete
}

/*
 * Declares the General settings page. Each property's Setting attribute gives its label,
 * description and group, plus the allowed range for the numeric ones, and each initializer is that
 * setting's default value. The page's identity, name, icon and order come from the SettingsBase
 * overrides at the top.
 */
using Cerberus.Core.Runs.CommandLine;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Settings;

public class GeneralSettings : SettingsBase
{
    public override string SettingsId => "General";
    public override string DisplayName => "General";
    public override string Icon => "material-symbols-rounded/settings";
    /// <summary>
    /// The license page uses int.MaxValue - 1, so this page's 10 is far lower.
    /// </summary>
    public override int Order => 10;

    [Setting(Label = "Confirm Destructive Actions", Description = "Show confirmation dialog before stopping agents or deleting worktrees", Group = "Behavior")]
    public bool ConfirmDestructiveActions { get; set; } = true;

    [Setting(Label = "Theme", Description = "Use the light palette, the dark palette, or whatever the system is set to", Group = "Appearance")]
    public ThemeMode Theme { get; set; } = ThemeMode.System;

    [Setting(Label = "Auto-Expand Drawer", Description = "Automatically expand the navigation drawer when a project loads", Group = "Layout")]
    public bool AutoExpandDrawer { get; set; }

    /// <summary>
    /// Bounded from 1 to 16 agents on screen, in steps of 1, and 6 by default.
    /// </summary>
    [Setting(Label = "Visible Agents", Description = "How many agents the Agents page shows at once before the rest wait in a strip", Group = "Layout", Min = 1, Max = 16, Step = 1)]
    public int MaxVisibleAgents { get; set; } = 6;

    /// <summary>
    /// {path} in the command stands for the worktree folder; the default wraps it in quotes so a
    /// path with spaces stays one argument.
    /// </summary>
    [Setting(Label = "Editor Command", Description = "Opens a worktree in your editor; {path} is the folder. For a lighter VS Code, add a profile: code --profile Light \"{path}\". Leave blank to hide Open in Editor.", Group = "Editor")]
    public string EditorCommand { get; set; } = "code \"{path}\"";

    /// <summary>
    /// Unlike the other settings this one holds an object, which starts as a fresh instance rather
    /// than null, and Stacked is set only here.
    /// </summary>
    [Setting(Label = "Command Line Tool", Description = "Installs cerberus in ~/.local/bin, so cerberus run \"...\" starts a run from any terminal.", Group = "Command Line", Stacked = true)]
    public CommandLineToolSetting CommandLineTool { get; set; } = new();

    [Setting(Label = "Notify When Agents Need Attention", Description = "Show a system notification when an agent is waiting on you and Cerberus is in the background", Group = "Notifications")]
    public bool NotifyOnAgentAttention { get; set; } = true;

    [Setting(Label = "Notify When Runs Finish", Description = "Show a system notification when a run is ready to review or needs planning and Cerberus is in the background", Group = "Notifications")]
    public bool NotifyOnRunFinished { get; set; } = true;

    /// <summary>
    /// Bounded from 1 to 8 agents per session, with 4 spawned by default.
    /// </summary>
    [Setting(Label = "Agents Per Session", Description = "Number of agents to spawn when starting a session", Group = "Sessions", Min = 1, Max = 8, Step = 1)]
    public int MaxAgentsPerSession { get; set; } = 4;
}

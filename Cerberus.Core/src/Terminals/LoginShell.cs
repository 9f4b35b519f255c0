namespace Cerberus.Core.Terminals;

/// <summary>
/// Wraps commands so they run through the operator's login shell.
/// </summary>
/// <remarks>
/// Mac apps launched from Finder or Spotlight get the minimal
/// <c>/usr/bin:/bin:/usr/sbin:/sbin</c> PATH, without Homebrew, so anything a
/// planner launches cannot find the tools the shell uses. A login shell is
/// not enough either: it sets PATH up for us but does not source
/// <c>~/.bashrc</c>, which is where a user usually declares LLM providers.
/// Sourcing the profile and rc files explicitly does both, and the <c>/etc</c>
/// profiles are allowed to be overridden by the user's own, so ours run last.
/// </remarks>
public static class LoginShell
{
    /// <summary>
    /// The macOS prefix runs path_helper, then Homebrew's shellenv for either install location,
    /// then the user's zsh files, so user settings override the system ones; every step discards
    /// errors so a missing tool or file does not stop the command.
    /// </summary>
    private const string MacOsSetup =
        "eval \"$(/usr/libexec/path_helper -s 2>/dev/null)\"; " +
        "eval \"$(/opt/homebrew/bin/brew shellenv 2>/dev/null || /usr/local/bin/brew shellenv 2>/dev/null)\"; " +
        "source ~/.zprofile 2>/dev/null; source ~/.zshrc 2>/dev/null; ";

    /// <summary>
    /// The Linux prefix sources the system profile before the user's profile and rc, so the user's
    /// files win; errors are discarded so an absent file is skipped.
    /// </summary>
    private const string LinuxSetup =
        "source /etc/profile 2>/dev/null; source ~/.profile 2>/dev/null; source ~/.bashrc 2>/dev/null; ";

    /// <summary>Builds the launch that runs a command line through the login shell.</summary>
    public static LoginShellCommand Wrap(string command)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        if (OperatingSystem.IsWindows())
        {
            // cmd.exe with /s strips exactly the outer quotes added here and runs what is inside
            // unchanged; Verbatim keeps the spawner from quoting the arguments again.
            return new LoginShellCommand(
                "cmd.exe",
                ["/s", "/c", $"\"{command}\""],
                Verbatim: true);
        }

        if (OperatingSystem.IsMacOS())
        {
            // The setup runs in the same -c string, ahead of the command, so whatever it exports
            // is visible to the command.
            return new LoginShellCommand("/bin/zsh", ["-c", MacOsSetup + command], Verbatim: false);
        }

        return new LoginShellCommand(
            "/bin/bash", ["-c", LinuxSetup + command], Verbatim: false);
    }
    /// <summary>
    /// The host environment a planner launches with, since the PTY otherwise
    /// runs with none at all.
    /// </summary>
    /// <remarks>
    /// Mirrors what Claude Code sanitizes onto its own children before it
    /// spawns shells, so we end up in the same place: enough for HOME,
    /// <c>npm_config_prefix</c> and the API keys to resolve.
    /// </remarks>
    public static Dictionary<string, string> BuildEnvironment()
    {
        // On Windows the whole host environment is copied, and entries whose key or value is not a
        // string are skipped.
        if (OperatingSystem.IsWindows())
        {
            var windowsEnvironment = new Dictionary<string, string>();

            foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables())
            {
                if (entry.Key is string key && entry.Value is string environmentValue)
                {
                    windowsEnvironment[key] = environmentValue;
                }
            }

            // These entries are set after the copy, so they replace any inherited TERM or HOME.
            windowsEnvironment["TERM"] = "xterm-256color";
            windowsEnvironment["HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return windowsEnvironment;
        }

        // Outside Windows the child gets only these five variables; PATH and the rest come from
        // the sourced shell files in Wrap.
        return new Dictionary<string, string>
        {
            ["TERM"] = "xterm-256color",
            ["SHELL"] = OperatingSystem.IsMacOS() ? "/bin/zsh" : "/bin/bash",
            ["HOME"] = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ["USER"] = Environment.UserName,
            ["LANG"] = "en_US.UTF-8",
        };
    }
}

/*
 * Builds the command a terminal runs to start Claude.
 */
using Mythetech.Agents.Protocols.ClaudeCode;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Agents.Services;

internal static partial class ClaudeTerminalCommand
{
    public const string Default = "claude";

    public static string For(string? configuredPath, ClaudeCliStatus? status, bool isWindows)
    {
        if (!isWindows)
        {
            // Off Windows the trimmed configured path is used as is, or the default when blank;
            // the probed status is not consulted.
            return string.IsNullOrWhiteSpace(configuredPath) ? Default : configuredPath.Trim();
        }

        // On Windows only the probed path of an installed CLI is used; an unknown or missing CLI
        // falls back to the default.
        if (status?.Installed != true || status.Path is not { } path)
        {
            return Default;
        }

        // A path like C:\tools\claude.exe passes bare; a space or $ anywhere forces quoting.
        return ReadsUnquoted().IsMatch(path) ? path : ShellQuoting.QuoteWindows(path);
    }

    // A bare path lets pwsh expand $VAR or $(...) in the directory the user works in.
    [System.Text.RegularExpressions.GeneratedRegex(@"^[\p{L}\p{N}\\:._@~-]+\z")]
    private static partial System.Text.RegularExpressions.Regex ReadsUnquoted();
}

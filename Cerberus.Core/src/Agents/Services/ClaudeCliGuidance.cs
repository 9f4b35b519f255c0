/*
 * Sentences shown to the user when the Claude CLI cannot run, chosen from its probed status.
 */
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Cerberus.Core.Agents.Services;

internal static class ClaudeCliGuidance
{
    public const string NotLoggedIn = "Claude Code is not logged in. Run `claude auth login` in a terminal, then try again.";

    public const string NotFound =
        "Claude Code was not found. Install the Claude CLI or set its path in Settings, then try again.";

    /// <summary>
    /// An installed CLI that still cannot run is reported as logged out; a missing one gets the
    /// install advice.
    /// </summary>
    public static string For(ClaudeCliStatus status) => status.Installed ? NotLoggedIn : NotFound;
}

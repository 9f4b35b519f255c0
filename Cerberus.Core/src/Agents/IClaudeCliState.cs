using Mythetech.Agents.Protocols.ClaudeCode;

namespace Cerberus.Core.Agents;

/// <summary>
/// Holds and re-checks the Claude Code CLI status, for the shell to read and for the terminal
/// launcher to quote its command from.
/// </summary>
/// <remarks>
/// This port is core's own rather than Mythetech.Agents.Protocols.ClaudeCode's
/// <c>IClaudeCliStatusProvider</c>: that one only probes. The re-check-and-hold belongs to the app,
/// and the command to launch belongs to the app too.
/// </remarks>
public interface IClaudeCliState
{
    /// <summary>
    /// Null until the first check completes.
    /// </summary>
    ClaudeCliStatus? Status { get; }

    /// <summary>
    /// What a terminal should run. On Windows the resolved executable is quoted unless it holds
    /// only characters pwsh reads literally: pwsh reads an unquoted
    /// <c>Program Files\claude\claude.exe</c> as two words, so such a path must be quoted.
    /// </summary>
    string TerminalCommand { get; }

    /// <summary>
    /// Raised after every check, whether or not the status differs from the last one.
    /// </summary>
    event Func<Task>? StatusChanged;
    Task<ClaudeCliStatus> CheckAsync(CancellationToken ct = default);
}

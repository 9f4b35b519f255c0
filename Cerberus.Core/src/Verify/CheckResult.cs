using System.Text.RegularExpressions;

namespace Cerberus.Core.Verify;

/// <summary>
/// The latest run of one check in one worktree. Stored in LiteDB, one row per check per worktree.
/// </summary>
public sealed partial class CheckResult
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Guid WorktreeId { get; set; }
    public Guid CheckId { get; set; }

    /// <summary>Name and command as they were when the check ran, so a later edit does not rewrite history.</summary>
    public string CheckName { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;

    public CheckOutcome Outcome { get; set; }

    /// <summary>Null when the check never started or did not exit on its own.</summary>
    public int? ExitCode { get; set; }
    public DateTime StartedAt { get; set; }
    public TimeSpan Duration { get; set; }

    /// <summary>The commit the worktree was on when the run started; null when it could not be read.</summary>
    public string? Commit { get; set; }

    /// <summary>What the terminal showed, escape codes included.</summary>
    public string Output { get; set; } = string.Empty;

    /// <summary>The output without ANSI escape codes (colours, cursor moves, titles), for plain text readers.</summary>
    public string PlainOutput() => AnsiCodes().Replace(Output, string.Empty);

    [GeneratedRegex(@"\x1B(?:\][^\x07\x1B]*(?:\x07|\x1B\\)|\[[0-?]*[ -/]*[@-~]|[ -/]*[0-~])")]
    private static partial Regex AnsiCodes();
}

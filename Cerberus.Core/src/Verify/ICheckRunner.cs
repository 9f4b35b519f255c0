namespace Cerberus.Core.Verify;

/// <summary>
/// Runs a check as a real process and records what came of it.
///
/// A run is a terminal first: the same command, in the same worktree, as a shell would,
/// so reading a failure means opening what already ran rather than re-running the check
/// somewhere else.
///
/// There is at most one run per check per worktree. Starting one that is already running
/// is not started again: the caller is handed the run already in progress, so a failing
/// check cannot be launched twice by a double click.
/// </summary>
public interface ICheckRunner
{
    /// <summary>The key of the terminal a check run runs in.</summary>
    public static string KeyFor(Guid worktreeId, Guid checkId) => $"check:{worktreeId}:{checkId}";

    /// <summary>
    /// Runs the check and returns its result, saving it as the latest for that
    /// worktree.
    ///
    /// The run is not tied to the caller's token: cancelling only stops this wait, the check
    /// keeps running and its result is still saved so the next attach sees how it ended.
    /// Use <see cref="StopAsync"/> to end the run itself.
    /// </summary>
    Task<CheckResult> RunAsync(Guid worktreeId, Guid checkId, CancellationToken ct = default);

    /// <summary>
    /// Runs every check of the worktree's repo in the order the user set them, stopping
    /// at the first one that does not pass.
    ///
    /// Each check is started and awaited in turn, so whichever terminal is attached is the one
    /// running: the sequence is watched the same way a single run is watched.
    /// </summary>
    Task<IReadOnlyList<CheckResult>> RunAllAsync(Guid worktreeId, CancellationToken ct = default);

    /// <summary>
    /// Ends a running check. Its recorded result stays the last one that finished, so a change
    /// in progress does not wipe out the previous verdict.
    /// </summary>
    Task StopAsync(Guid worktreeId, Guid checkId);

    /// <summary>True while a run for this check in this worktree has not finished.</summary>
    bool IsRunning(Guid worktreeId, Guid checkId);

    /// <summary>True while any check of this worktree is running.</summary>
    bool IsRunningAny(Guid worktreeId);

    /// <summary>
    /// The commit the worktree is on right now, or null when it is not a repository.
    ///
    /// Read at the moment of asking, not stored from a run: comparing against the commit a check
    /// was recorded at is what tells a stale result apart from a current one.
    /// </summary>
    Task<string?> CurrentCommitAsync(Guid worktreeId);
}

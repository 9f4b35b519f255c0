using Cerberus.Core.Verify;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Results are keyed by the check's identity and the worktree it ran against.
/// Re-running a check replaces its earlier result: the latest run is what the page
/// shows, and the log file on disk keeps what came before.
/// </summary>
public interface ICheckResultRepository
{
    /// <summary>Everything recorded against a worktree, newest first.</summary>
    Task<List<CheckResult>> GetByWorktreeAsync(Guid worktreeId);

    /// <summary>Everything recorded against any worktree under a workspace, newest first.
    /// The run view reads the whole batch at once rather than probing per agent.</summary>
    Task<List<CheckResult>> GetByWorkspaceAsync(Guid workspaceId);

    /// <summary>
    /// Keyed by check and worktree, so a second result for the same pair overwrites rather than
    /// adds.
    /// </summary>
    Task ReplaceAsync(CheckResult result);

    /// <summary>
    /// Used when a worktree goes away; its results have nothing left to describe.
    /// </summary>
    Task DeleteByWorktreeAsync(Guid worktreeId);

    /// <summary>Drops the results of a check that has been removed altogether.</summary>
    Task DeleteByCheckAsync(Guid checkId);
}

namespace Cerberus.Core.Verify;

/// <summary>
/// Owns the checks of a repository and the results of running them.
///
/// Checks are per repository, not per notebook: a repository has one configuration, and
/// `flows:ci` in an agent's notebook is the same check as `flows:ci` in Your Work. The notebook
/// <em>declines</em> checks rather than copying them, which keeps a single source of truth.
/// </summary>
public interface ICheckService
{
    /// <summary>The checks of a repository, in the user's order.</summary>
    Task<IReadOnlyList<RepoCheck>> GetChecksAsync(Guid projectId);

    /// <summary>
    /// Every check saved for the workspace's repositories.
    ///
    /// This is the catalogue a notebook can borrow from, so its cost scales with what
    /// the user configured across the workspace rather than with one repository. One
    /// query here is what keeps the verify panel from issuing a query per repository.
    /// </summary>
    Task<IReadOnlyList<RepoCheck>> GetWorkspaceChecksAsync();

    /// <summary>
    /// Null when no check with this id exists, which is how callers learn a check was removed while
    /// they worked with it.
    /// </summary>
    Task<RepoCheck?> GetCheckAsync(Guid checkId);

    /// <summary>Adds a check to a repository. It appears on every one of its worktrees.</summary>
    Task<RepoCheck> AddCheckAsync(Guid projectId, string name, string command);

    /// <summary>
    /// An unknown id is ignored; an empty or whitespace name or command throws ArgumentException
    /// before anything is written.
    /// </summary>
    /// <remarks>
    /// Defined only as a complete replacement: a caller that wants to change one field reads the
    /// check first. The page always has the check it is editing in hand, so that costs nothing.
    /// </remarks>
    Task UpdateCheckAsync(Guid checkId, string name, string command);

    /// <summary>Removes a check and the results recorded against it.</summary>
    Task RemoveCheckAsync(Guid checkId);

    /// <summary>Moves a check earlier or later by <paramref name="offset"/>. Out of range moves are ignored.</summary>
    Task MoveCheckAsync(Guid checkId, int offset);

    /// <summary>The last result recorded for each check of a worktree. Running ones are not included.</summary>
    Task<IReadOnlyList<CheckResult>> GetResultsAsync(Guid worktreeId);

    /// <summary>
    /// The last result recorded for every check of every worktree in the workspace.
    ///
    /// The panel reads this rather than one worktree's results at a time, so the verify
    /// pane always reflects the worktree attached there even when a background check
    /// belongs to another one — the per-worktree scope is applied in process instead
    /// of bought with a query per worktree.
    /// </summary>
    Task<IReadOnlyList<CheckResult>> GetWorkspaceResultsAsync();

    /// <summary>Checks the repository suggests but that are not among its own.</summary>
    Task<IReadOnlyList<SuggestedCheck>> SuggestAsync(Guid projectId);
}

namespace Cerberus.Core.Verify;

/// <summary>
/// Configuring and running a repository's verification.
/// </summary>
public interface ICheckService
{
    /// <summary>
    /// Returned in the project's configured order, which MoveCheckAsync changes.
    /// </summary>
    Task<IReadOnlyList<RepoCheck>> GetChecksAsync(Guid projectId);

    /// <summary>All checks in the active workspace, grouped by project.</summary>
    Task<IReadOnlyList<RepoCheck>> GetWorkspaceChecksAsync();

    /// <summary>
    /// Null for an unknown id.
    /// </summary>
    Task<RepoCheck?> GetCheckAsync(Guid checkId);

    /// <summary>
    /// Appended after the project's existing checks.
    /// </summary>
    Task<RepoCheck> AddCheckAsync(Guid projectId, string name, string command);

    /// <remarks>
    /// Defined only as a complete replacement: a caller that wants to change one field reads the
    /// check first. The page always has the check it is editing in hand, so that costs nothing.
    /// </remarks>
    Task UpdateCheckAsync(Guid checkId, string name, string command);

    /// <summary>
    /// Its stored results go with it, through ICheckResultRepository.DeleteByCheckAsync.
    /// </summary>
    Task RemoveCheckAsync(Guid checkId);

    /// <param name="offset">-1 to move earlier, 1 to move later.</param>
    Task MoveCheckAsync(Guid checkId, int offset);

    /// <summary>
    /// Only the latest result of each check, since a rerun replaces the one before.
    /// </summary>
    Task<IReadOnlyList<CheckResult>> GetResultsAsync(Guid worktreeId);

    /// <summary>
    /// Every worktree in the active workspace, read in one batch.
    /// </summary>
    Task<IReadOnlyList<CheckResult>> GetWorkspaceResultsAsync();

    /// <summary>
    /// Proposals only; nothing is added until AddCheckAsync is called.
    /// </summary>
    Task<IReadOnlyList<SuggestedCheck>> SuggestAsync(Guid projectId);
}

namespace Cerberus.Core.Worktrees;

/// <summary>
/// Manages git worktrees for parallel agent isolation
/// </summary>
public interface IWorktreeService
{
    /// <summary>
    /// Create a new worktree for a project
    /// </summary>
    /// <param name="projectId">The project the worktree belongs to</param>
    /// <param name="name">Human-readable worktree name (used for subfolder too)</param>
    /// <param name="baseBranch">Branch to base off (null = current HEAD)</param>
    /// <param name="ct">Cancellation token</param>
    Task<Worktree> CreateWorktreeAsync(
        Guid projectId,
        string name,
        string? baseBranch = null,
        CancellationToken ct = default);

    /// <summary>
    /// Create a worktree for a project using the project's configured location
    /// </summary>
    /// <param name="projectId">The project the worktree belongs to</param>
    /// <param name="sessionName">Session name (slugified for folder name)</param>
    /// <param name="baseBranch">Branch to base off (null = project's base branch)</param>
    /// <param name="ct">Cancellation token</param>
    Task<Worktree> CreateWorktreeForProjectAsync(
        Guid projectId,
        string sessionName,
        string? baseBranch = null,
        CancellationToken ct = default);

    /// <summary>
    /// Create a worktree for a specific task within a project
    /// </summary>
    /// <param name="projectId">The project the worktree belongs to</param>
    /// <param name="sessionName">Session name (slugified for folder name)</param>
    /// <param name="taskSlug">Task slug (appended to folder and branch names)</param>
    /// <param name="baseBranch">Branch to base off (null = project's base branch)</param>
    /// <param name="ct">Cancellation token</param>
    Task<Worktree> CreateWorktreeForTaskAsync(
        Guid projectId,
        string sessionName,
        string taskSlug,
        string? baseBranch = null,
        CancellationToken ct = default);

    /// <summary>
    /// List all worktrees
    /// </summary>
    Task<IReadOnlyList<Worktree>> ListWorktreesAsync(CancellationToken ct = default);

    /// <summary>
    /// Get a worktree by ID
    /// </summary>
    Task<Worktree?> GetWorktreeAsync(Guid worktreeId, CancellationToken ct = default);

    /// <summary>
    /// Delete a worktree
    /// </summary>
    Task DeleteWorktreeAsync(Guid worktreeId, bool force = false, CancellationToken ct = default);

    /// <summary>
    /// Refresh status information for a worktree (changes, etc.)
    /// </summary>
    Task RefreshStatusAsync(Guid worktreeId, CancellationToken ct = default);

    /// <summary>
    /// List the <c>cerberus/*</c> branches in the repo that are not attached
    /// to any worktree.
    /// </summary>
    Task<IReadOnlyList<string>> FindOrphanedCerberusBranchesAsync(
        string projectPath,
        CancellationToken ct = default);

    /// <summary>
    /// Delete a branch, such as one that
    /// <see cref="FindOrphanedCerberusBranchesAsync"/> surfaced.
    /// </summary>
    Task DeleteBranchAsync(
        string branchName,
        string projectPath,
        bool force = false,
        CancellationToken ct = default);

    /// <summary>
    /// Release an attachment on a worktree.
    /// </summary>
    Task ReleaseWorktreeAsync(Guid worktreeId, CancellationToken ct = default);

    /// <summary>
    /// Record that an agent holds a reference to this worktree.
    /// </summary>
    Task AttachAsync(Guid worktreeId, Guid agentId, CancellationToken ct = default);
}

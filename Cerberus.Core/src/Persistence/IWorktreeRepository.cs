using Cerberus.Core.Worktrees;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Storage for Git worktree identity and lifecycle (<see cref="Worktree"/>).
///
/// Why an interface rather than LiteDbWorktreeRepository directly:
/// <c>WorktreeService.LockFilePath</c> returning <c>null</c> "until LiteDB
/// persistence lands" was the visible half of a larger fiction, and it would have
/// been caught much earlier if Core code could not reach a repository that did not
/// exist yet.
/// </summary>
public interface IWorktreeRepository
{
    /// <summary>
    /// Not "find or throw": the orchestration's "was this task worked in" gate asks for a
    /// bundle that is normally not there, and an exception there would fail closed exactly
    /// when the whole point is that it does not (session-orchestration.md, "Discarding").
    /// </summary>
    Task<Worktree?> GetAsync(Guid id);
    /// <summary>
    /// Lists every worktree a workspace owns, including ones no task is using any more.
    /// </summary>
    Task<List<Worktree>> GetByWorkspaceAsync(Guid workspaceId);
    Task UpsertAsync(Worktree worktree);
    /// <summary>
    /// Removes the record only; what happens to the folder on disk is up to the caller.
    /// </summary>
    Task DeleteAsync(Guid id);
}

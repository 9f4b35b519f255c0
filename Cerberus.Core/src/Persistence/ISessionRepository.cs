using Cerberus.Core.Sessions;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Storage for terminal sessions.
///
/// Why a session tracks a git repo, a base branch and a set of worktrees: the
/// folder/terminal model was inherited from Unterminal without
/// asking whether it describes how Cerberus works.
/// </summary>
public interface ISessionRepository
{
    /// <summary>
    /// Every workspace's sessions; filter with GetByWorkspaceAsync for the open one.
    /// </summary>
    Task<List<Session>> GetAllAsync();
    Task<List<Session>> GetByWorkspaceAsync(Guid workspaceId);
    Task<Session?> GetAsync(Guid id);
    /// <summary>
    /// Insert or replace by id; a whole session row is written each time.
    /// </summary>
    Task UpsertAsync(Session session);
    Task DeleteAsync(Guid id);
}

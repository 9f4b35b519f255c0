using Cerberus.Core.Tasks;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Rows here follow the task Markdown files; UpsertAsync rewrites the file as well.
/// </summary>
public interface ITaskRepository
{
    Task<List<CerberusTask>> GetAllAsync();
    Task<List<CerberusTask>> GetByWorkspaceAsync(Guid workspaceId);
    Task<CerberusTask?> GetAsync(Guid id);
    Task<List<CerberusTask>> GetByStatusAsync(Cerberus.Core.Tasks.TaskStatus status);
    Task<List<CerberusTask>> GetBySessionAsync(Guid sessionId);
    /// <summary>
    /// What counts as available is decided by the repository, not the caller.
    /// </summary>
    Task<List<CerberusTask>> GetAvailableAsync();

    /// <summary>
    /// Replaces the whole Markdown file at the task's recorded path.
    /// Path-drift recovery is the service's responsibility.
    /// </summary>
    Task UpsertAsync(CerberusTask task);
    /// <summary>
    /// Deleting a task does not remove its history, which is keyed by task id elsewhere.
    /// </summary>
    Task DeleteAsync(Guid id);
    /// <summary>
    /// Drops every task bound to a session in one call, for session deletion.
    /// </summary>
    Task DeleteBySessionAsync(Guid sessionId);
}

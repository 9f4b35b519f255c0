/*
 * Storage for RepoCheck rows, found by id, workspace or project, written by upsert and removed by
 * id.
 */
using Cerberus.Core.Verify;

namespace Cerberus.Core.Persistence;

public interface IRepoCheckRepository
{
    Task<RepoCheck?> GetAsync(Guid id);
    Task<List<RepoCheck>> GetByWorkspaceAsync(Guid workspaceId);
    Task<List<RepoCheck>> GetByProjectAsync(Guid projectId);
    Task UpsertAsync(RepoCheck check);
    Task DeleteAsync(Guid id);
}

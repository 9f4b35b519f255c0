/*
 * Persists repo check definitions in a LiteDB collection, looked up by id, workspace or project,
 * with WorkspaceId and ProjectId indexed the first time OnDatabaseOpened succeeds.
 */
using Cerberus.Core.Verify;
using LiteDB;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

internal sealed class RepoCheckRepository : CerberusRepository<RepoCheck>, IRepoCheckRepository
{
    private const string CollectionName = "RepoChecks";
    /// <summary>
    /// Stays false after a failed index attempt, so the next call tries again.
    /// </summary>
    private bool _indexesCreated;

    public RepoCheckRepository(ILogger<RepoCheckRepository> logger)
        : base(logger, CollectionName) { }

    public RepoCheckRepository(ILogger<RepoCheckRepository> logger, string databasePath)
        : base(logger, databasePath, CollectionName) { }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        if (_indexesCreated)
            return;

        try
        {
            var collection = db.GetCollection<RepoCheck>(CollectionName);
            collection.EnsureIndex(x => x.WorkspaceId);
            collection.EnsureIndex(x => x.ProjectId);
            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create check indexes");
        }
    }

    /// <summary>
    /// FindById gives null for an unknown id, which is why the result is nullable.
    /// </summary>
    public async Task<RepoCheck?> GetAsync(Guid id) =>
        await ExecuteAsync(collection => collection.FindById(id));

    /// <summary>
    /// Unlike GetByProjectAsync, results come back unsorted, in whatever order Find yields them,
    /// and a null from ExecuteAsync becomes an empty list.
    /// </summary>
    public async Task<List<RepoCheck>> GetByWorkspaceAsync(Guid workspaceId)
        => await ExecuteAsync(collection =>
                collection.Find(x => x.WorkspaceId == workspaceId).ToList(),
            []) ?? [];

    /// <summary>The project's checks in run order.</summary>
    public async Task<List<RepoCheck>> GetByProjectAsync(Guid projectId)
        => await ExecuteAsync(collection =>
                collection.Find(x => x.ProjectId == projectId)
                    .OrderBy(x => x.Order)
                    .ToList(),
            []) ?? [];

    /// <summary>
    /// Upsert inserts when the id is new and replaces the stored check otherwise, so one call
    /// serves both create and edit.
    /// </summary>
    public async Task UpsertAsync(RepoCheck check) =>
        await ExecuteAsync(collection => collection.Upsert(check));

    /// <summary>
    /// Removes only the definition; its results live in the CheckResults collection and are cleared
    /// by DeleteByCheckAsync there.
    /// </summary>
    public async Task DeleteAsync(Guid id) =>
        await ExecuteAsync(collection => collection.Delete(id));
}

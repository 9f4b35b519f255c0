/*
 * Stores worktree records in a LiteDB collection named Worktrees through the repository base. It
 * indexes WorkspaceId once, so per-workspace lookups can use that index.
 */
using LiteDB;
using Cerberus.Core.Worktrees;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

internal sealed class WorktreeRepository : CerberusRepository<Worktree>, IWorktreeRepository
{
    /// <summary>
    /// Used only by the index hook. It must equal the literal passed to both base constructors, so
    /// that the index and the queries hit the same collection.
    /// </summary>
    private const string CollectionName = "Worktrees";
    private bool _indexesCreated;

    public WorktreeRepository(ILogger<WorktreeRepository> logger)
        : base(logger, collectionName: "Worktrees")
    {
    }

    public WorktreeRepository(ILogger<WorktreeRepository> logger, string databasePath)
        : base(logger, databasePath, "Worktrees")
    {
    }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        // The flag is set only after EnsureIndex succeeds; after a logged failure it stays false,
        // and the next hook call tries again.
        if (_indexesCreated) return;

        try
        {
            var collection = db.GetCollection<Worktree>(CollectionName);

            // Create indexes for common queries
            collection.EnsureIndex(x => x.WorkspaceId);

            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create worktree indexes");
        }
    }

    public async Task<Worktree?> GetAsync(Guid id)
        => await ExecuteAsync(collection => collection.FindById(id), null);

    public async Task<List<Worktree>> GetByWorkspaceAsync(Guid workspaceId)
        => await ExecuteAsync(collection =>
            collection.Find(x => x.WorkspaceId == workspaceId).ToList(), []) ?? [];

    public async Task UpsertAsync(Worktree worktree)
        => await ExecuteAsync(collection => collection.Upsert(worktree));

    public async Task DeleteAsync(Guid id)
        => await ExecuteAsync(collection => collection.Delete(id));
}

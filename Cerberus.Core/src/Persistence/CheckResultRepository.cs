/*
 * Stores the latest check result per check per worktree in a LiteDB collection, read back by
 * worktree or workspace and cleared by worktree or by check. Every query and write goes through
 * the base class's ExecuteAsync, and the OnDatabaseOpened override indexes the three id fields
 * those filters use.
 */
using Cerberus.Core.Verify;
using LiteDB;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Current check results, one per check per worktree.
/// </summary>
internal sealed class CheckResultRepository : CerberusRepository<CheckResult>, ICheckResultRepository
{
    private const string CollectionName = "CheckResults";
    /// <summary>
    /// Set only after all three indexes are made, so a failed attempt leaves it false and the next
    /// call tries again.
    /// </summary>
    private bool _indexesCreated;

    public CheckResultRepository(ILogger<CheckResultRepository> logger)
        : base(logger, CollectionName) { }

    public CheckResultRepository(ILogger<CheckResultRepository> logger, string databasePath)
        : base(logger, databasePath, CollectionName) { }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        if (_indexesCreated)
            return;

        try
        {
            var collection = db.GetCollection<CheckResult>(CollectionName);
            collection.EnsureIndex(x => x.WorkspaceId);
            collection.EnsureIndex(x => x.WorktreeId);
            collection.EnsureIndex(x => x.CheckId);
            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create check result indexes");
        }
    }

    /// <summary>
    /// A null from ExecuteAsync becomes an empty list, so this method never returns null.
    /// </summary>
    public async Task<List<CheckResult>> GetByWorktreeAsync(Guid worktreeId)
        => await ExecuteAsync(collection =>
                collection.Find(x => x.WorktreeId == worktreeId).ToList(),
            []) ?? [];

    public async Task<List<CheckResult>> GetByWorkspaceAsync(Guid workspaceId)
        => await ExecuteAsync(collection =>
                collection.Find(x => x.WorkspaceId == workspaceId).ToList(),
            []) ?? [];

    /// <summary>
    /// One row per check per worktree: the newest exit wins, older history
    /// is dropped rather than accumulated.
    /// </summary>
    public async Task ReplaceAsync(CheckResult result) =>
        await ExecuteAsync(collection =>
        {
            // Deleting before inserting matters, since the reverse order would also delete the new
            // row; for example, two stored rows for the same worktree and check are both removed,
            // and only the new one remains.
            collection.DeleteMany(x => x.WorktreeId == result.WorktreeId && x.CheckId == result.CheckId);
            collection.Insert(result);
        });

    /// <summary>Removes every result recorded for a worktree.</summary>
    public async Task DeleteByWorktreeAsync(Guid worktreeId) =>
        await ExecuteAsync(collection => collection.DeleteMany(x => x.WorktreeId == worktreeId));

    /// <summary>
    /// Clears this check's results across every worktree and workspace at once.
    /// </summary>
    public async Task DeleteByCheckAsync(Guid checkId) =>
        await ExecuteAsync(collection => collection.DeleteMany(x => x.CheckId == checkId));
}

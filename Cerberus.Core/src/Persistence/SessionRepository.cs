using Cerberus.Core.Sessions;
using LiteDB;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Repository for session persistence using LiteDB.
/// </summary>
internal sealed class SessionRepository : CerberusRepository<Session>, ISessionRepository
{
    private bool _indexesCreated;
    private bool _upgraded;

    public SessionRepository(ILogger<SessionRepository> logger)
        : base(logger, "Sessions") { }

    public SessionRepository(ILogger<SessionRepository> logger, string databasePath)
        : base(logger, databasePath, "Sessions") { }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        // The Repos array must exist before any Session query maps: a single-repo
        // stored session otherwise fails to map.
        if (!_upgraded)
        {
            try
            {
                // Runs before index creation, so the shape fix happens even on an open where
                // indexes already exist.
                UpgradeSingleRepoSessions(db);
                _upgraded = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to upgrade stored sessions");
                // Rethrowing fails this operation and leaves _upgraded false, so no query runs
                // against unconverted documents and the upgrade is retried.
                throw; // rerun on the next open
            }
        }

        if (_indexesCreated)
            return;

        try
        {
            var collection = db.GetCollection<Session>("Sessions");
            collection.EnsureIndex(x => x.Status);
            collection.EnsureIndex(x => x.CreatedAt);
            collection.EnsureIndex(x => x.WorkspaceId);
            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            // Index creation can fail if collection doesn't exist yet or on recovery scenarios
            // Log and continue - indexes are performance optimizations, not required for correctness
            _logger.LogWarning(ex, "Failed to create session indexes");
        }
    }

    /// <summary>
    /// Top-level fields of the old shape that move into a single Repos entry.
    /// </summary>
    private static readonly string[] SingleRepoKeys = ["ProjectId", "BaseBranch", "BranchSlug", "BranchName", "WorktreeId", "Landing"];

    /// <summary>
    /// Folds the older single-repo Session shape into the Repos array. Only
    /// documents with no Repos array are touched, keeping a second pass inert.
    /// </summary>
    private static void UpgradeSingleRepoSessions(LiteDatabase db)
    {
        var collection = db.GetCollection("Sessions");
        // Materialized with ToList before updating, so the loop never changes the collection it is
        // reading; documents with no ProjectId are left as they are.
        foreach (var document in collection.FindAll().Where(document =>
                     !document.ContainsKey("Repos") && document.ContainsKey("ProjectId")).ToList())
        {
            var repo = new BsonDocument();
            foreach (var key in SingleRepoKeys)
            {
                // Keys missing from an older document are skipped, not written as nulls.
                if (document.TryGetValue(key, out var value))
                {
                    repo[key] = value;
                    // Removing the moved keys keeps the old fields from lingering beside the new
                    // Repos array.
                    document.Remove(key);
                }
            }
            // An empty ProjectId means no real repo, so the session gets an empty Repos array
            // instead of a blank entry.
            document["Repos"] = repo["ProjectId"].AsGuid != Guid.Empty
                ? new BsonArray { repo }
                : new BsonArray();
            collection.Update(document);
        }
    }

    /// <summary>
    /// Gets all sessions.
    /// </summary>
    public async Task<List<Session>> GetAllAsync()
    {
        // Null from a failed read becomes an empty list.
        var result = await ExecuteAsync(collection => collection.FindAll().ToList(), []);
        return result ?? [];
    }

    /// <summary>
    /// Gets all sessions attached to a workspace.
    /// </summary>
    public async Task<List<Session>> GetByWorkspaceAsync(Guid workspaceId) =>
        await ExecuteAsync(collection => collection.Find(x => x.WorkspaceId == workspaceId).ToList(), []) ?? [];

    /// <summary>
    /// Gets a session by ID.
    /// </summary>
    public async Task<Session?> GetAsync(Guid id)
    {
        // Returns null when no session has that id.
        return await ExecuteAsync(collection => collection.FindById(id));
    }

    /// <summary>
    /// Saves or updates a session.
    /// </summary>
    public async Task UpsertAsync(Session session)
    {
        // Writes the whole document, replacing any stored session with the same id.
        await ExecuteAsync(collection => collection.Upsert(session));
    }

    /// <summary>
    /// Deletes a session by ID.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        await ExecuteAsync(collection => collection.Delete(id));
    }

}

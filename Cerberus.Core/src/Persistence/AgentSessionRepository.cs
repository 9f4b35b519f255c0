/*
 * Stores AgentSession documents in the "AgentSessions" LiteDB collection, sending every query and
 * write through the base class's ExecuteAsync. Each call therefore opens the file, runs under the
 * in-process gate and the cross-process file lock, and then disposes the connection. Indexes on
 * SessionId, State and WorkspaceId are created on the first successful open. Failures are logged
 * by the base class rather than thrown. List reads then return an empty list, GetAsync returns
 * null, and writes simply have no effect.
 */
using System.Linq.Expressions;
using Cerberus.Core.Sessions;
using LiteDB;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

/// <summary>
/// LiteDB implementation of the agent session repository.
/// </summary>
internal sealed class AgentSessionRepository
    : CerberusRepository<AgentSession>, IAgentSessionRepository
{
    // Track if indexes have been created
    private bool _indexesCreated;

    public AgentSessionRepository(ILogger<AgentSessionRepository> logger)
        : base(logger, collectionName: "AgentSessions")
    {
    }

    public AgentSessionRepository(
        ILogger<AgentSessionRepository> logger,
        string databasePath)
        : base(logger, databasePath, "AgentSessions")
    {
    }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        // Indexes are ensured once per repository instance. If creation throws, the flag stays
        // false, so the next open tries again.
        if (_indexesCreated)
        {
            return;
        }
        
        try
        {
            var collection = db.GetCollection<AgentSession>("AgentSessions");
            collection.EnsureIndex(x => x.SessionId);
            collection.EnsureIndex(x => x.State);
            collection.EnsureIndex(x => x.WorkspaceId);
            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create agent session indexes");
        }
    }

    public async Task<List<AgentSession>> GetAllAsync()
    {
        // When locking, opening or the query fails, the base class returns null, and `?? []` turns
        // that into an empty list. Callers can tell "no rows" from "failed" only through
        // IsAvailable.
        return await ExecuteAsync(collection => collection.FindAll().ToList()) ?? [];
    }

    public async Task<List<AgentSession>> GetByWorkspaceAsync(Guid workspaceId)
    {
        return await ExecuteAsync(collection => collection.Find(x => x.WorkspaceId == workspaceId).ToList()) ?? [];
    }

    public async Task<List<AgentSession>> GetBySessionAsync(Guid sessionId)
    {
        return await ExecuteAsync(collection => collection.Find(x => x.SessionId == sessionId).ToList()) ?? [];
    }

    public async Task<AgentSession?> GetAsync(Guid id)
    {
        // A failure and a missing id both yield null.
        return await ExecuteAsync(collection => 
            collection.FindById(id), null);
    }

    public async Task UpsertAsync(AgentSession agentSession)
    {
        // Upsert inserts the document or replaces the one with the same id. A failure is logged in
        // the base class and not rethrown.
        await ExecuteAsync(collection => collection.Upsert(agentSession));
    }

    public async Task DeleteAsync(Guid id)
    {
        await ExecuteAsync(collection => collection.Delete(id));
    }

    /// <summary>
    /// Deletes all agent sessions for a given session.
    /// </summary>
    public async Task DeleteBySessionAsync(Guid sessionId)
    {
        // Removes every row with this SessionId. Zero matches is not an error.
        await ExecuteAsync(collection => collection.DeleteMany(x => x.SessionId == sessionId));
    }
}

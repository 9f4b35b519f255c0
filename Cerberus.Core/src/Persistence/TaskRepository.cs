/*
 * Stores tasks in a LiteDB collection named Tasks through the shared repository base, whose
 * ExecuteAsync helpers run each query against that collection. The first time the database-opened
 * hook succeeds, it builds indexes on task fields, including the ones the lookups below filter by.
 * Query methods return lists and fall back to an empty list rather than null.
 */
using System.Linq.Expressions;
using Cerberus.Core.Tasks;
using LiteDB;
using Microsoft.Extensions.Logging;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Persistence;

internal sealed class TaskRepository : CerberusRepository<CerberusTask>, ITaskRepository
{
    /// <summary>
    /// Set only after every index call succeeds, so a failed attempt is tried again the next time
    /// the hook runs.
    /// </summary>
    private bool _indexesCreated;

    public TaskRepository(ILogger<TaskRepository> logger)
        : base(logger, collectionName: "Tasks")
    {
    }

    public TaskRepository(ILogger<TaskRepository> logger, string databasePath)
        : base(logger, databasePath, "Tasks")
    {
    }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        if (_indexesCreated) return;

        try
        {
            // This name must match the one passed to both base constructors, or the indexes would
            // be built on a different collection than the one the queries read.
            var collection = db.GetCollection<CerberusTask>("Tasks");

            // Create indexes for common queries
            // Indexes on enum types - LiteDB handles enum serialization
            collection.EnsureIndex(x => x.Status);
            collection.EnsureIndex(x => x.Priority);
            collection.EnsureIndex(x => x.SessionId);
            collection.EnsureIndex(x => x.AssignedAgentId);
            collection.EnsureIndex(x => x.TargetProjectId);
            collection.EnsureIndex(x => x.WorkspaceId);
            collection.EnsureIndex(x => x.CreatedAt);

            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            // The failure is logged, not rethrown, and the flag stays false.
            _logger.LogWarning(ex, "Failed to create task indexes");
        }
    }

    public async Task<List<CerberusTask>> GetAllAsync()
        => await ExecuteAsync(collection => collection.FindAll().ToList(), []) ?? [];

    public async Task<List<CerberusTask>> GetByWorkspaceAsync(Guid workspaceId)
        => await ExecuteAsync(collection =>
            collection.Find(x => x.WorkspaceId == workspaceId).ToList(), []) ?? [];

    public async Task<CerberusTask?> GetAsync(Guid id)
        => await ExecuteAsync(collection => collection.FindById(id), null);

    public async Task<List<CerberusTask>> GetByStatusAsync(TaskStatus status)
        => await ExecuteAsync(collection =>
            collection.Find(x => x.Status == status).ToList(), []) ?? [];

    public async Task<List<CerberusTask>> GetBySessionAsync(Guid sessionId)
        => await ExecuteAsync(collection =>
            collection.Find(x => x.SessionId == sessionId).ToList(), []) ?? [];

    /// <summary>
    /// Available means unassigned and Pending; a Pending task with an agent set is excluded.
    /// </summary>
    public async Task<List<CerberusTask>> GetAvailableAsync()
        => await ExecuteAsync(collection =>
            collection.Find(x => x.AssignedAgentId == null && x.Status == TaskStatus.Pending).ToList(), []) ?? [];

    public async Task UpsertAsync(CerberusTask task)
        => await ExecuteAsync(collection => collection.Upsert(task));

    public async Task DeleteAsync(Guid id)
        => await ExecuteAsync(collection => collection.Delete(id));

    /// <summary>
    /// Removes every task whose SessionId matches in one DeleteMany call; a session with no tasks
    /// deletes nothing.
    /// </summary>
    public async Task DeleteBySessionAsync(Guid sessionId)
        => await ExecuteAsync(collection =>
            collection.DeleteMany(x => x.SessionId == sessionId));
}

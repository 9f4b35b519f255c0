/*
 * Keeps an append-only log of task status changes in LiteDB, indexed by TaskId, with every read
 * sorted by Sequence.
 */
using Cerberus.Core.Tasks;
using LiteDB;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Append-only timeline of task status transitions.
/// </summary>
internal sealed class TaskHistoryRepository : CerberusRepository<TaskStatusChange>, ITaskHistoryRepository
{
    private const string CollectionName = "TaskStatusChanges";
    /// <summary>
    /// Set only once the TaskId index exists, so a failure leaves it false and the next call
    /// retries.
    /// </summary>
    private bool _indexesCreated;

    public TaskHistoryRepository(ILogger<TaskHistoryRepository> logger)
        : base(logger, CollectionName) { }

    public TaskHistoryRepository(ILogger<TaskHistoryRepository> logger, string databasePath)
        : base(logger, databasePath, CollectionName) { }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        if (_indexesCreated)
            return;

        try
        {
            db.GetCollection<TaskStatusChange>(CollectionName).EnsureIndex(x => x.TaskId);
            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create task history indexes");
        }
    }

    /// <summary>
    /// Insert never replaces a row, so each change adds one, even when it repeats an earlier
    /// status.
    /// </summary>
    public async Task AppendAsync(TaskStatusChange change) =>
        await ExecuteAsync(collection => collection.Insert(change));

    public async Task<List<TaskStatusChange>> GetForTaskAsync(Guid taskId)
        => await ExecuteAsync(collection =>
                collection.Find(x => x.TaskId == taskId).OrderBy(x => x.Sequence).ToList(),
            []) ?? [];

    public async Task<List<TaskStatusChange>> GetForTasksAsync(IEnumerable<Guid> taskIds)
    {
        // The set drops duplicate ids, so [A, A, B] becomes two ids, and an empty input returns
        // before any database call.
        var ids = taskIds.ToHashSet();
        if (ids.Count == 0)
            return [];

        // Query.In takes the ids as a BsonArray; the Sequence sort then runs in memory over all
        // matched tasks, so changes from different tasks interleave by Sequence.
        var bsonIds = new BsonArray(ids.Select(id => new BsonValue(id)));
        return await ExecuteAsync(collection =>
                collection
                    .Find(Query.In("TaskId", bsonIds))
                    .OrderBy(x => x.Sequence)
                    .ToList(),
            []) ?? [];
    }
}

/*
 * Persists each agent transcript entry as a JSON row keyed by the entry id and tagged with its
 * agent id and a per-agent ordinal that fixes its order. UpsertAsync keeps an existing row's
 * ordinal and otherwise assigns one past the agent's highest. The lookup and the write run inside
 * a single ExecuteAsync call, so they share one open under the gate and the file lock. ReadAsync
 * sorts an agent's rows by ordinal and keeps the last `limit`, and ToEntries then deserializes
 * them, dropping rows whose JSON will not parse. Base-class failures come back as fallbacks, so a
 * failed read yields an empty list.
 */
using System.Text.Json;
using Cerberus.Core.Agents;
using LiteDB;
using Microsoft.Extensions.Logging;
using Mythetech.Agents.Conversations;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Durable transcript storage for Mythetech.Agents, collection <c>AgentTranscriptEntries</c>.
/// Entries are stored as JSON with ascending ordinals, so reads always return
/// the most recent window in order.
/// </summary>
internal sealed class AgentTranscriptRepository : CerberusRepository<AgentTranscriptEntryRecord>, IAgentTranscriptStore
{
    /// <summary>
    /// Used by both constructors and by index setup, so rows and indexes land in the same
    /// collection.
    /// </summary>
    private const string CollectionName = "AgentTranscriptEntries";

    // Track if indexes have been created
    private bool _indexesCreated;

    public AgentTranscriptRepository(ILogger<AgentTranscriptRepository> logger)
        : base(logger, collectionName: CollectionName)
    {
    }

    public AgentTranscriptRepository(ILogger<AgentTranscriptRepository> logger, string databasePath)
        : base(logger, databasePath, CollectionName)
    {
    }

    protected override void OnDatabaseOpened(LiteDatabase db)
    {
        // Runs once per instance; a failed attempt leaves the flag false so the next open retries.
        if (_indexesCreated)
        {
            return;
        }

        try
        {
            var collection = db.GetCollection<AgentTranscriptEntryRecord>(CollectionName);
            // AgentId is what every read, the ordinal lookup and the delete filter on; Ordinal is
            // what they sort on.
            collection.EnsureIndex(x => x.AgentId);
            collection.EnsureIndex(x => x.Ordinal);
            _indexesCreated = true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to create agent transcript indexes");
        }
    }

    public async Task UpsertAsync(Guid agentId, AgentEntry entry, CancellationToken ct = default)
    {
        await ExecuteAsync(collection =>
        {
            // Reusing the stored ordinal keeps a re-upserted entry in its original position
            // instead of moving it to the end.
            var existing = collection.FindById(entry.Id);
            // If the agent's highest ordinal is 4, a new entry gets 5; with no rows yet it gets -1
            // + 1 = 0. Because this runs under the gate and the file lock, two upserts made
            // through this repository cannot both read the same maximum.
            var ordinal = existing?.Ordinal
                ?? (collection.Query().Where(x => x.AgentId == agentId).OrderByDescending(x => x.Ordinal).Limit(1).FirstOrDefault()?.Ordinal ?? -1L) + 1;

            collection.Upsert(new AgentTranscriptEntryRecord
            {
                Id = entry.Id,
                AgentId = agentId,
                Ordinal = ordinal,
                Json = AgentEntryJson.Serialize(entry),
            });
            // The flag only gives the lambda a result type; a failure yields the false fallback
            // and is only logged.
            return true;
        }, fallbackValue: false);
    }

    public async Task<IReadOnlyList<AgentEntry>> ReadAsync(Guid agentId, int limit, CancellationToken ct = default)
    {
        // Loads all of the agent's rows, sorts them in memory and keeps the tail, still in
        // ascending order. For example, ordinals 0–9 with limit 3 give 7, 8, 9, and a limit of 0
        // or less gives none.
        var records = await ExecuteAsync(collection =>
            collection.Find(x => x.AgentId == agentId)
                .OrderBy(x => x.Ordinal)
                .TakeLast(limit)
                .ToList(),
            fallbackValue: []);

        // The null check covers the nullable return type of ExecuteAsync.
        return ToEntries(records ?? [], agentId);
    }

    public async Task DeleteAsync(Guid agentId, CancellationToken ct = default)
    {
        await ExecuteAsync(collection =>
        {
            collection.DeleteMany(x => x.AgentId == agentId);
            return true;
        }, fallbackValue: false);
    }

    /// <summary>
    /// Unreadable rows are skipped instead of failing the whole read.
    /// </summary>
    internal IReadOnlyList<AgentEntry> ToEntries(IEnumerable<AgentTranscriptEntryRecord> records, Guid agentId)
    {
        var entries = new List<AgentEntry>();
        foreach (var record in records)
        {
            try
            {
                // Only JsonException is caught; any other exception from deserialization
                // propagates. Skipped rows can make the result shorter than the requested limit.
                entries.Add(AgentEntryJson.Deserialize(record.Json));
            }
            catch (JsonException ex)
            {
                _logger.LogWarning(ex, "Skipping unreadable transcript entry {EntryId} for agent {AgentId}",
                    record.Id, agentId);
            }
        }

        return entries;
    }
}

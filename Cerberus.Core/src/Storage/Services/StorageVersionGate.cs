using Cerberus.Core.Persistence;
using LiteDB;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Storage.Services;

/// <summary>
/// Clears the stored collections once when the storage version stamp is missing
/// or older than the current version, then writes the current stamp.
/// </summary>
internal sealed class StorageVersionGate : CerberusRepository<BsonDocument>, IStorageVersionGate
{
    public const int CurrentVersion = 2;

    private const string SettingsCollection = "AppSettings";
    private const string VersionKey = "StorageVersion";

    private bool _done;
    /// <summary>
    /// Serialises concurrent callers so the collections are cleared at most once per instance.
    /// </summary>
    private readonly SemaphoreSlim _once = new(1, 1);

    private static readonly string[] ClearedCollections =
    [
        "Tasks",
        "Sessions",
        "AgentSessions",
        "AgentTranscriptEntries",
    ];

    public StorageVersionGate(ILogger<StorageVersionGate> logger)
        : base(logger, SettingsCollection)
    {
    }

    public StorageVersionGate(ILogger<StorageVersionGate> logger, string databasePath)
        : base(logger, databasePath, SettingsCollection)
    {
    }

    public async Task EnsureCurrentAsync()
    {
        await _once.WaitAsync();
        // _done is set only from the result, so a run that returns false is tried again on the
        // next call.
        try { if (!_done) _done = await ExecuteWithDatabaseAsync(ApplyIfNeeded, false); }
        finally { _once.Release(); }
    }

    private bool ApplyIfNeeded(LiteDatabase db)
    {
        var settings = db.GetCollection(SettingsCollection);
        var stamp = settings.FindById(VersionKey);
        // The stamp is stored as a string, so a missing document or any other value, such as "1",
        // triggers the reset; a stamp from a newer version is left as it is.
        if (stamp is not null && stamp["Value"].AsString == CurrentVersion.ToString())
            return true;
        if (stamp is not null && int.TryParse(stamp["Value"].AsString, out var stored) && stored > CurrentVersion)
            return true;

        // Only cached collections are dropped; AppSettings, which holds the stamp and other
        // settings, stays.
        foreach (var collection in ClearedCollections)
            db.DropCollection(collection);

        // The stamp is written after the drops, so a failure midway leaves the old stamp and the
        // reset runs again.
        settings.Upsert(new BsonDocument { ["_id"] = VersionKey, ["Value"] = CurrentVersion.ToString() });
        return true;
    }
}

/*
 * Persists workspaces in a LiteDB Workspaces collection through the repository base. It also keeps
 * the last-opened workspace id as a string in a separate AppSettings collection of key/value
 * documents. Reading and writing that id go through the database-level helper because they touch a
 * collection other than Workspaces.
 */
using LiteDB;
using Cerberus.Core.Workspaces;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

internal sealed class WorkspaceRepository : CerberusRepository<Workspace>, IWorkspaceRepository
{
    private const string SettingsCollectionName = "AppSettings";
    private const string LastOpenedSettingKey = "LastOpenedWorkspaceId";

    public WorkspaceRepository(ILogger<WorkspaceRepository> logger)
        : base(logger, collectionName: "Workspaces")
    {
    }

    public WorkspaceRepository(ILogger<WorkspaceRepository> logger, string databasePath)
        : base(logger, databasePath, "Workspaces")
    {
    }

    public async Task<List<Workspace>> GetAllAsync()
        => await ExecuteAsync(collection => collection.FindAll().ToList(), []) ?? [];

    public async Task<Workspace?> GetAsync(Guid id)
        => await ExecuteAsync(collection => collection.FindById(id), null);

    public async Task UpsertAsync(Workspace workspace)
        => await ExecuteAsync(collection => collection.Upsert(workspace));

    public async Task DeleteAsync(Guid id)
        => await ExecuteAsync(collection => collection.Delete(id));

    public async Task<Guid?> GetLastOpenedIdAsync()
    {
        return await ExecuteWithDatabaseAsync<Guid?>(db =>
        {
            var setting = db.GetCollection<AppSetting>(SettingsCollectionName)
                .FindById(LastOpenedSettingKey);
            // A missing setting, a null value, or a string that is not a GUID all yield null.
            return setting?.Value is { } val && Guid.TryParse(val, out var id) ? id : null;
        }, null);
    }

    public async Task SetLastOpenedIdAsync(Guid? workspaceId)
    {
        await ExecuteWithDatabaseAsync(db =>
        {
            var collection = db.GetCollection<AppSetting>(SettingsCollectionName);
            // Null clears the setting by deleting its key, so a later read returns null. A value
            // is stored as its GUID string, and Upsert overwrites the earlier entry.
            if (workspaceId.HasValue)
            {
                collection.Upsert(new AppSetting
                {
                    Key = LastOpenedSettingKey,
                    Value = workspaceId.Value.ToString()
                });
            }
            else
            {
                collection.Delete(LastOpenedSettingKey);
            }
            // The result only satisfies the value-returning helper; the awaited value is
            // discarded.
            return true;
        }, false);
    }

    internal sealed class AppSetting
    {
        /// <summary>
        /// Key is the document id, so FindById and Delete above address the setting by its name.
        /// </summary>
        [BsonId]
        public string Key { get; set; } = string.Empty;
        public string? Value { get; set; }
    }
}

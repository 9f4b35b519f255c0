using Cerberus.Core.Workspaces;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Workspace rows and the last-opened pointer are stored separately.
/// </summary>
public interface IWorkspaceRepository
{
    Task<List<Workspace>> GetAllAsync();
    Task<Workspace?> GetAsync(Guid id);
    Task UpsertAsync(Workspace workspace);
    Task DeleteAsync(Guid id);

    /// <summary>
    /// The workspace that was open when Cerberus last exited, if it still exists.
    /// Single-row Kv rather than a flag on Workspace, so nothing has to scan for "the
    /// one that is open" on every start.
    /// </summary>
    Task<Guid?> GetLastOpenedIdAsync();

    /// <summary>
    /// Null clears the pointer, so the next start restores nothing.
    /// </summary>
    Task SetLastOpenedIdAsync(Guid? workspaceId);
}

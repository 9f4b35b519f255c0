namespace Cerberus.Core.Workspaces;

/// <summary>
/// The cross-process guard around workspace maintenance and coordinator startup.
/// </summary>
public interface IWorkspaceLocks
{
    /// <summary>The pid holding the workspace's lock, if one exists.</summary>
    int? GetOwner(Guid workspaceId);

    /// <summary>False if another process holds a valid lock on this workspace.</summary>
    bool TryAcquire(Guid workspaceId);

    /// <summary>
    /// Called by the process that acquired the lock once its maintenance or startup is done.
    /// </summary>
    void Release(Guid workspaceId);
}

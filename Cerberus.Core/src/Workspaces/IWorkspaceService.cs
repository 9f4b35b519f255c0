using Cerberus.Core.Common;
using Cerberus.Core.Projects;

namespace Cerberus.Core.Workspaces;

/// <summary>
/// Workspace lifecycle and the projects in the open one; CurrentWorkspace is null until one is
/// opened or restored.
/// </summary>
public interface IWorkspaceService
{
    /// <summary>
    /// Always makes a new workspace; FindOrCreateForFolderAsync is the one that reuses.
    /// </summary>
    Task<Workspace> CreateWorkspaceAsync(string name, CancellationToken ct = default);
    /// <summary>
    /// A Result rather than an exception, so a refused name reaches the user as a message.
    /// </summary>
    Task<Result<Workspace>> RenameWorkspaceAsync(Guid workspaceId, string name, CancellationToken ct = default);
    /// <summary>
    /// Becomes CurrentWorkspace on success.
    /// </summary>
    Task<Result<Workspace>> OpenWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);

    /// <summary>
    /// Finds the workspace already rooted at a repository, or creates a new one.
    ///
    /// The session's dispatch uses this rather than <see cref="CreateWorkspaceAsync"/>, so
    /// a second session on the same folder joins the workspace it resolved to instead of
    /// minting a parallel one with its own agents and its own rows of the database.
    /// </summary>
    Task<Result<Workspace>> FindOrCreateForFolderAsync(string folderPath, CancellationToken ct = default);
    /// <summary>
    /// Null when nothing was open last time or that workspace has since been deleted.
    /// </summary>
    Task<Workspace?> RestoreLastWorkspaceAsync(CancellationToken ct = default);

    /// <summary>
    /// Null whenever HasOpenWorkspace is false.
    /// </summary>
    Workspace? CurrentWorkspace { get; }
    bool HasOpenWorkspace { get; }
    /// <summary>
    /// Looks only in the open workspace; null there otherwise.
    /// </summary>
    WorkspaceProject? GetProject(Guid projectId);

    /// <summary>
    /// Leaves CurrentWorkspace null, so project calls have no workspace until another opens.
    /// </summary>
    Task<Result> CloseWorkspaceAsync();

    /// <summary>
    /// Adds to the open workspace; AddProjectsAsync takes an explicit workspace and several
    /// folders.
    /// </summary>
    Task<Result<WorkspaceProject>> AddProjectAsync(string folderPath, CancellationToken ct = default);
    /// <summary>
    /// The outcome reports per folder, so one bad path need not sink the batch.
    /// </summary>
    Task<Result<AddReposOutcome>> AddProjectsAsync(Guid workspaceId, IReadOnlyList<string> folderPaths, CancellationToken ct = default);

    /// <summary>
    /// Removes a project from the workspace.
    ///
    /// Named "repository" in the UI, as plural as "runs" is. Cascades to
    /// everything owned by the project: every run against it, every task, and
    /// every plan reference — the repository is gone, so runs that needed it are
    /// now impossible, and draft plans that were going to run them are impossible
    /// too. A plan may be left empty by this; that is honest rather than guarded
    /// against.
    /// </summary>
    Task<Result> RemoveProjectAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>What removing the repository would discard, for the confirmation.</summary>
    Task<RepoUsage> GetProjectUsageAsync(Guid projectId);

    /// <summary>
    /// Every workspace, not only the open one.
    /// </summary>
    Task<IReadOnlyList<Workspace>> GetWorkspacesAsync(CancellationToken ct = default);
    /// <summary>
    /// Removes the workspace row; it should not be the one open at the time.
    /// </summary>
    Task DeleteWorkspaceAsync(Guid workspaceId, CancellationToken ct = default);
}

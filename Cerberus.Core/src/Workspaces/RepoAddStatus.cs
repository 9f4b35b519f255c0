namespace Cerberus.Core.Workspaces;

/// <summary>
/// Outcome of <see cref="IWorkspaceService.TryAddRepositoryAsync"/>.
/// </summary>
public enum RepoAddStatus
{
    /// <summary>Row written – the repo is now in the workspace.</summary>
    Added,

    /// <summary>Already a member of the target workspace.</summary>
    AlreadyInWorkspace,

    /// <summary>Already a member of a different workspace – not added.</summary>
    InAnotherWorkspace,

    /// <summary>Path exists but is not a Git repository.</summary>
    NotGitRepository,

    /// <summary>Path does not exist on disk.</summary>
    PathNotFound
}

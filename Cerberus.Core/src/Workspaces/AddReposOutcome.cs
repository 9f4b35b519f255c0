namespace Cerberus.Core.Workspaces;

/// <summary>
/// The batch result of adding any number of repos to a workspace. The MCP
/// <see cref="Tools.AddReposToWorkspace"/> tool folds one of these into its report,
/// so the caller can commit the returned workspace.
/// </summary>
public sealed record AddReposOutcome(Workspace? Workspace, IReadOnlyList<RepoAddResult> Results)
{
    /// <summary>Whether anything was Added — the one result that changed membership. Duplicates and
    /// failures leave the workspace as it stood, so only an <see cref="RepoAddStatus.Added"/> result
    /// should ever move the caller to a commit.</summary>
    public bool AnyAdded => Results.Any(r => r.Status == RepoAddStatus.Added);
}

/// <summary>
/// The outcome of adding one repo to a workspace. <see cref="Repo"/> is optional and set by the
/// caller that produced the result.
/// </summary>
public sealed record RepoAddResult(
    string Path,
    RepoAddStatus Status,
    string Message,
    WorkspaceProject? Repo = null);

/// <summary>
/// How many live records hold a workspace repo — tasks, agent sessions, and worktrees —
/// so the UI can warn before removing a repo that running work still binds.
/// </summary>
public sealed record RepoUsage(int Tasks, int Sessions, int Worktrees)
{
    /// <summary>True when anything still binds the repo.</summary>
    public bool InUse => Tasks > 0 || Sessions > 0 || Worktrees > 0;
}

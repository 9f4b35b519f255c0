namespace Cerberus.Core.Workspaces.Tools;

/// <summary>
/// The result of an agent's call to add repositories to a workspace.
///
/// <see cref="Paths"/> is what happened to each path it gave, because a refused
/// repository is information the agent needs in order to ask for it again.
/// <see cref="Note"/> is always <see cref="AttachNote"/>.
/// </summary>
public sealed record WorkspaceReposReport(
    Guid WorkspaceId,
    string WorkspaceName,
    IReadOnlyList<RepoEntry> Repos,
    IReadOnlyList<PathEntry> Paths,
    string Note)
{
    /// <summary>
    /// What the agent is told once the repositories are attached: they now exist in
    /// Cerberus, but its tools cannot reach them yet.
    /// </summary>
    public const string AttachNote =
        "Repos added here are attached to this planning session the next time it is "
        + "resumed. Until then, read them by their absolute paths.";

    /// <summary>
    /// Repositories are listed by their Order, not by when they were added, and Paths keeps the
    /// order of the results; the agent can match each refusal back to the path it sent only through
    /// that path.
    /// </summary>
    internal static WorkspaceReposReport From(AddReposOutcome outcome) => new(
        outcome.Workspace.Id,
        outcome.Workspace.Name,
        outcome.Workspace.Projects
            .OrderBy(p => p.Order)
            .Select(p => new RepoEntry(p.Id, p.Name, p.Path))
            .ToList(),
        outcome.Results.Select(r => new PathEntry(r.Path, r.Status, r.Message)).ToList(),
        AttachNote);
}

/// <summary>A repository in the workspace.</summary>
public sealed record RepoEntry(Guid Id, string Name, string Path);

/// <summary>What happened to one of the paths the agent gave.</summary>
public sealed record PathEntry(
    string Path,
    RepoAddStatus Status,
    string? Message);

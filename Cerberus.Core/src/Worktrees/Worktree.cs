namespace Cerberus.Core.Worktrees;

/// <summary>
/// A git worktree Cerberus made for a repo (project) of a workspace. Stored in LiteDB.
/// </summary>
public sealed class Worktree
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Guid ProjectId { get; set; }

    /// <summary>The agent or session attached to the worktree; null when it is free.</summary>
    public Guid? SessionId { get; set; }

    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public string Branch { get; set; } = string.Empty;
    public string BaseBranch { get; set; } = string.Empty;

    /// <summary>The repo the worktree was cut from; git commands that manage it run there.</summary>
    public string SourceRepoPath { get; set; } = string.Empty;

    public WorktreeStatus Status { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime LastModified { get; set; } = DateTime.UtcNow;

    /// <summary>Commits on the branch since <see cref="BaseBranch"/>, as of the last refresh.</summary>
    public int CommitCount { get; set; }
}

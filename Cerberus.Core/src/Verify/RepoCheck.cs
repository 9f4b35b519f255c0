namespace Cerberus.Core.Verify;

/// <summary>
/// One check of a repository: a shell command run in a worktree, such as <c>dotnet test</c>. Stored in LiteDB;
/// the project's checks run in <see cref="Order"/>.
/// </summary>
public sealed class RepoCheck
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Guid ProjectId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public int Order { get; set; }
}

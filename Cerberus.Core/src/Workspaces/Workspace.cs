using LiteDB;

namespace Cerberus.Core.Workspaces;

/// <summary>
/// A named, user-organized set of project folders that sessions spawn into as siblings.
/// The grouping that lets a session work across more than one repo at once (ADR-019).
/// </summary>
public sealed class Workspace
{
    /// <summary>Stable identity.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>User-visible display name. Freely renameable — the on-disk name is <see cref="FolderName"/>.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>On-disk folder name, not derived from <see cref="Name"/> so renames stay cheap (ADR-019).</summary>
    public string FolderName { get; set; } = string.Empty;

    /// <summary>The repos this workspace groups.</summary>
    public List<WorkspaceProject> Projects { get; set; } = [];

    /// <summary>When this workspace was created (UTC)</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>The last time this workspace was opened (UTC).</summary>
    public DateTime LastOpenedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A project folder belonging to a workspace.
/// </summary>
public sealed class WorkspaceProject
{
    /// <summary>Stable identity, distinct per entry — one repo may legitimately appear twice in a workspace.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Absolute path of the project folder.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>User-visible tab label. Editable independently of <see cref="FolderName"/>.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The repo's actual folder name — same carve-out reasoning as Workspace.FolderName.
    /// </summary>
    public string FolderName { get; set; } = string.Empty;

    /// <summary>Position within the workspace toolbar.</summary>
    public int Order { get; set; }

    /// <summary>
    /// Whether <see cref="Path"/> no longer names a real directory — computed, never stored, so a
    /// folder deleted or renamed out from under us surfaces here rather than leaving a stored flag
    /// wrong.
    /// </summary>
    [BsonIgnore]
    public bool IsMissing => !Directory.Exists(Path);
}

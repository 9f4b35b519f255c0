namespace Cerberus.Core.Plans;

/// <summary>
/// One plan: a Markdown file with YAML frontmatter (see <see cref="PlanFrontmatter"/>) in the workspace's
/// plans folder. WorkspaceId and FilePath are not stored in the file; they are set on load.
/// </summary>
public sealed class CerberusPlan
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public List<string> Tags { get; set; } = new();
    public PlanStatus Status { get; set; }
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime? FinalizedAt { get; set; }
    public Guid? PlanningConversationId { get; set; }

    /// <summary>Ids of the tasks made from this plan.</summary>
    public List<Guid> GeneratedTaskIds { get; set; } = new();

    /// <summary>Full path of the plan's Markdown file.</summary>
    public string FilePath { get; set; } = string.Empty;
}

namespace Cerberus.Core.Plans;

/// <summary>
/// Internal storage format that includes both CerberusPlan properties and frontmatter metadata.
/// </summary>
internal sealed class PlanFrontmatter
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Stored lowercase; ParseStatus maps any unknown value back to Draft on load.
    /// </summary>
    public string Status { get; set; } = "draft";
    public List<string> Tags { get; set; } = [];
    public List<Guid> GeneratedTaskIds { get; set; } = [];
    public DateTime CreatedAt { get; set; }
    public DateTime? FinalizedAt { get; set; }
    public Guid? PlanningConversationId { get; set; }
}

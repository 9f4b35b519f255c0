namespace Cerberus.Core.Sessions;

/// <summary>
/// A unit of work: a name, the repos it spans, and its task and agent IDs.
/// </summary>
public sealed class Session
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Both lists hold IDs only; the tasks and agents are stored elsewhere.
    /// </summary>
    public List<Guid> TaskIds { get; set; } = [];
    public List<Guid> AgentIds { get; set; } = [];

    /// <summary>
    /// One entry per repo this session spans.
    /// </summary>
    public List<SessionRepo> Repos { get; set; } = [];

    /// <summary>
    /// This session's entry for a repo, or null when there is no project ID or no matching entry.
    /// </summary>
    public SessionRepo? RepoFor(Guid? projectId) => projectId is { } id ? Repos.FirstOrDefault(repo => repo.ProjectId == id) : null;

    /// <summary>
    /// Whether this session is a development session or a promoted run.
    /// </summary>
    public SessionKind Kind { get; set; }

    /// <summary>When a run session first entered the ready queue. Null for a session that has not been promoted.</summary>
    public DateTime? PromotedAt { get; set; }

    public SessionStatus Status { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? LastError { get; set; }
}

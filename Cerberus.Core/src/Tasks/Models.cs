using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using LiteDB;
using Mythetech.Agents.Models;
using Cerberus.Core.Orchestration;

namespace Cerberus.Core.Tasks;

/// <summary>
/// One board card. Id and CreatedAt are fixed at construction, so a stored record keeps its
/// original identity and creation time.
/// </summary>
public sealed class CerberusTask
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// Not persisted to LiteDB; the body is filled from the task's markdown file after loading, so
    /// a freshly read record holds an empty Body until then.
    /// </summary>
    [BsonIgnore] public string Body { get; set; } = string.Empty;
    public TaskStatus Status { get; set; }
    public TaskPriority Priority { get; set; } = TaskPriority.Normal;
    public List<string> Tags { get; set; } = new();

    /// <summary>Ids of tasks that must be completed before this one can run. See <see cref="TaskReadiness"/>.</summary>
    public List<Guid> DependsOn { get; set; } = new();

    // Markdown file is authoritative; title/body mirror it for UI/search. MarkdownPath is relative to the
    // workspace folder so the workspace is portable.
    public string MarkdownPath { get; set; } = string.Empty;

    /// <summary>
    /// Set in UTC at construction; comparisons against other timestamps should stay in UTC.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Why the task is <see cref="TaskStatus.Blocked"/>, in plain words. Stored with the task so the board
    /// can show a blocked card on the row — opening it just to learn the reason slowed triage down.
    /// </summary>
    public string? BlockedReason { get; set; }

    /// <summary>
    /// Name and Id are stored side by side so the board can label the card without resolving the
    /// agent.
    /// </summary>
    public Guid? AssignedAgentId { get; set; }
    public string? AssignedAgentName { get; set; }
    public Guid? SourcePlanId { get; set; }
    public Guid? TargetProjectId { get; set; }
    public string? TargetProjectName { get; set; }
    public Guid? SessionId { get; set; }
    public Guid? WorktreeId { get; set; }
    public string? PendingMessage { get; set; }
    public string? PlanningFindings { get; set; }
    public string? BranchName { get; set; }
    /// <summary>
    /// Counts verification passes for this task; starts at zero.
    /// </summary>
    public int VerifyRounds { get; set; }
    public string? FinishSummary { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? JoinedSessionAt { get; set; }

    /// <summary>
    /// The model chosen for this task, as a level (Opus-high, Sonnet-standard, …) rather than a version —
    /// see <see cref="Mythetech.Agents.Models.AgentModel"/>.
    /// </summary>
    public AgentModelProvider? ModelProvider { get; set; }

    /// <summary>The <see cref="Mythetech.Agents.Models.AgentModel.Id"/> of that level.</summary>
    public string? ModelId { get; set; }

    /// <summary>The pinned level, or <c>null</c> to let the fleet decide.</summary>
    public AgentModel? GetPinnedModel()
        => string.IsNullOrWhiteSpace(ModelId)
            ? null
            : AgentModels.Resolve(ModelProvider ?? default, ModelId);
    /// <summary>
    /// Null leaves the effort level to the fleet, like an unpinned model.
    /// </summary>
    public AgentEffort? Effort { get; set; }

    /// <summary>
    /// Cerberus's signed-off review — the durable artefact the completion claim must agree with. Persisted
    /// on the task so the longest step of a task survives a restart; null until a review has run.
    /// </summary>
    public TaskReview? Review { get; set; }

    /// <summary>What that review cost, so the run cap counts review and verification spend alike.</summary>
    public double ReviewCostUsd { get; set; }
}

/// <summary>
/// Tags and plan link are optional; a null Tags list is left for the creator to turn into an empty
/// one.
/// </summary>
public record CreateTaskRequest(
    string Title,
    string Body,
    Guid TargetProjectId,
    TaskPriority Priority = TaskPriority.Normal,
    List<string>? Tags = null,
    Guid? SourcePlanId = null,
    string? SourcePlanTitle = null);

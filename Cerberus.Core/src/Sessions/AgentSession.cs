using LiteDB;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Models;

namespace Cerberus.Core.Sessions;

/// <summary>
/// One CLI agent process, tracked independently of its child task.
/// </summary>
public sealed class AgentSession
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid WorkspaceId { get; set; }
    public Guid SessionId { get; set; }
    /// <summary>
    /// Init-only: an agent stays with the worktree it was created in.
    /// </summary>
    public Guid WorktreeId { get; init; }
    public string Name { get; set; } = string.Empty;
    public SessionState State { get; set; }

    /// <summary>
    /// Cost per task matches agents through this field, so an agent without it is left out of
    /// per-task totals.
    /// </summary>
    public Guid? AssignedTaskId { get; set; }

    /// <summary>
    /// Stored in UTC; compare it only with UTC times.
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime? CompletedAt { get; set; }

    public string? LastError { get; set; }

    // Persisted, so an agent that needs attention still shows it after a restart.
    public bool NeedsAttention { get; set; }
    public string? AttentionReason { get; set; }

    /// <summary>
    /// When this agent began waiting on you, for the same reason task timing keeps
    /// an entry timestamp rather than a count. Null once it stops needing anyone.
    /// </summary>
    public DateTime? AttentionSince { get; set; }

    /// <summary>
    /// What the agent is waiting on. Distinct from a task's pending question,
    /// which is a question an agent already asked: this is plan approval, or any raw
    /// prompt for that matter, where there is no structured question yet.
    /// </summary>
    public AttentionType? AttentionType { get; set; }

    /// <summary>
    /// The provider's own conversation ID, kept alongside our GUID so a resumed agent
    /// rejoins mid-conversation instead of starting a fresh one. Null for an agent that
    /// has never started. The field is still named CliSessionId on disk.
    /// </summary>
    [BsonField("CliSessionId")]
    public string? ProviderSessionId { get; set; }

    /// <summary>Which provider this agent session runs under.</summary>
    public AgentModelProvider Provider { get; set; }

    /// <summary>The CLI permission mode this agent runs under.</summary>
    public AgentPermissionMode PermissionMode { get; set; } = AgentPermissionMode.Edit;

    /// <summary>
    /// The model the agent runs on, as THIS provider's native model ID. Resolve
    /// it through <see cref="Provider"/> rather than reading this field and
    /// passing the string to whichever service happens to be active.
    /// </summary>
    public string ModelId { get; set; } = AgentModels.ClaudeCode.Default.Id;

    /// <summary>
    /// Resolves ModelId through this agent's own Provider, since the ID is only meaningful to that
    /// provider.
    /// </summary>
    public AgentModel GetModel()
        => AgentModels.Resolve(Provider, ModelId);

    /// <summary>
    /// The reasoning effort. Null means the turn went out without the flag and the
    /// model's own default ran.
    /// </summary>
    public AgentEffort? Effort { get; set; }

    /// <summary>The model's own spend, from the result event on each turn.</summary>
    public double TotalCostUsd { get; set; }

    /// <summary>How many turns have ended, including the ones where tools ran.</summary>
    public int TurnCount { get; set; }

    /// <summary>
    /// True when Cerberus supervises this agent for the run system.
    /// </summary>
    public bool IsRunAgent { get; set; }
}

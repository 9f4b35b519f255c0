using Mythetech.Agents.Conversations;
using Mythetech.Agents.Models;
using Cerberus.Core.Sessions;

namespace Cerberus.Core.Agents;

/// <summary>
/// The operations the app uses to drive agents; each is keyed by the agent's Guid once started.
/// </summary>
public interface IAgentRuntime
{
    /// <summary>
    /// Launches a new agent. <paramref name="initialPrompt"/> is what the user typed and is
    /// recorded as their first message; <paramref name="launchNote"/> is framing the runtime
    /// needs (such as which task the agent picked up) and is deliberately kept out of the
    /// transcript, because showing someone their own note back at them reads as a mistake.
    ///
    /// Throws (it does not queue) when the project is at its agent limit.
    /// </summary>
    Task StartAsync(AgentSession agent, string initialPrompt, string? launchNote = null, CancellationToken ct = default);
    /// <summary>Re-dispatches a previously stopped agent in its existing worktree.</summary>
    Task ResumeAsync(AgentSession agent, string? message = null, CancellationToken ct = default);
    /// <summary>Sends a message to the agent's live session, or dispatches it if none is running.</summary>
    Task SendMessageAsync(Guid agentId, string text, CancellationToken ct = default);
    /// <summary>Resolves a pending tool approval. <paramref name="rememberPatterns"/> is ignored unless the decision is allow-always.</summary>
    Task RespondToApprovalAsync(Guid agentId, string requestId, ApprovalDecision decision, IReadOnlyList<string>? rememberPatterns = null, CancellationToken ct = default);
    /// <summary>
    /// The patterns an allow-always decision would persist for this call, so the approval UI can
    /// show - and let the user edit - exactly what they are agreeing to.
    /// </summary>
    IReadOnlyList<string> AllowAlwaysPatterns(Guid agentId, PendingApproval approval);
    /// <summary>
    /// Changes the agent's permission mode.
    /// </summary>
    Task SetPermissionModeAsync(Guid agentId, AgentPermissionMode mode, CancellationToken ct = default);
    /// <summary>Switches the model the agent runs on, the ceiling of its thinking included.</summary>
    Task SetModelAsync(Guid agentId, AgentModel model, CancellationToken ct = default);
    /// <summary>Cancels the current turn but keeps the agent in conversation.</summary>
    Task InterruptAsync(Guid agentId, CancellationToken ct = default);
    /// <summary>Interrupts, closes the channel, and removes the agent from the active runtime.</summary>
    Task StopAsync(Guid agentId, CancellationToken ct = default);
    /// <summary>
    /// Marks the agent finished: the human is signalling the session is complete. Stops the agent
    /// from working and raises its worktree on the Landing bench.
    /// </summary>
    Task CompleteAsync(Guid agentId, CancellationToken ct = default);
    /// <summary>Raises a review signal on the agent's Attention Board entry without altering the agent's state.</summary>
    Task RaiseAttentionAsync(Guid agentId, AttentionType type, string reason);
    /// <summary>
    /// Whether the agent is currently held by the runtime; a stopped agent is not.
    /// </summary>
    bool IsActive(Guid agentId);
    /// <summary>
    /// Read separately from whether a turn is in flight; use GetSnapshotAsync when the two must
    /// agree.
    /// </summary>
    IReadOnlyList<AgentEntry> GetTranscript(Guid agentId);
    /// <summary>The agent's transcript alongside whether a turn was in flight, as one moment.</summary>
    Task<AgentSnapshot> GetSnapshotAsync(Guid agentId, CancellationToken ct = default);
    /// <summary>
    /// Null when nothing is waiting for the user's decision.
    /// </summary>
    PendingApproval? GetPendingApproval(Guid agentId);
}

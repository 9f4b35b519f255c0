using Mythetech.Agents.Conversations;

namespace Cerberus.Core.Agents;

/// <summary>
/// An observation of an <see cref="IAgentRun"/>: its entries, any pending approval and its status.
/// </summary>
/// <param name="Entries">The entries of the run, as handed over by it.</param>
public sealed record AgentSnapshot(
    IReadOnlyList<AgentEntry> Entries,
    PendingApproval? PendingApproval,
    AgentConversationStatus Status)
{
    /// <summary>A snapshot of a run with no conversation yet — <see cref="AgentConversationStatus.Starting"/>.</summary>
    public static AgentSnapshot Empty { get; } =
        new(Array.Empty<AgentEntry>(), PendingApproval: null, AgentConversationStatus.Starting);
}

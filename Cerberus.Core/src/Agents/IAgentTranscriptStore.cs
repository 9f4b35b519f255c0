using Mythetech.Agents.Conversations;

namespace Cerberus.Core.Agents;

/// <summary>
/// A local mirror of agent conversations, keyed by agent id.
///
/// This is a cache for reopening a conversation, not the source of truth: the provider's own
/// conversation history is what the agent continues from.
/// </summary>
public interface IAgentTranscriptStore
{
    /// <summary>Adds the entry, or replaces it if its <see cref="AgentEntry.Id"/> already exists.</summary>
    Task UpsertAsync(Guid agentId, AgentEntry entry, CancellationToken ct = default);

    /// <summary>The entries in the order they were appended; nothing when there are none.</summary>
    Task<IReadOnlyList<AgentEntry>> ReadAsync(Guid agentId, int limit, CancellationToken ct = default);

    /// <summary>
    /// Removes the agent's mirrored entries; the provider's own history is left alone.
    /// </summary>
    Task DeleteAsync(Guid agentId, CancellationToken ct = default);
}

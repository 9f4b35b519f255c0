using Cerberus.Core.Sessions;
using Mythetech.Agents.Conversations;

namespace Cerberus.Core.Agents;

/// <summary>
/// Reads prior conversations from their source of truth, independent of Cerberus's own LiteDB
/// mirror. Today only Claude writes transcripts, so each provider supplies a reader and callers
/// fall back to the empty transcript otherwise.
/// </summary>
public interface IAgentHistoryReader
{
    /// <summary>
    /// Entries of the conversation in chronological order, capped at <paramref name="limit"/>.
    /// Nothing when we never talked to the model.
    /// </summary>
    Task<IReadOnlyList<AgentEntry>> ReadAsync(
        AgentSession agent,
        string workingDirectory,
        int limit,
        CancellationToken ct = default);
}

/*
 * Reads an agent's prior conversation from Claude Code's own transcript for its provider session
 * id, converts it to app entries, and marks every tool call that carries a call id as approved.
 */
using Mythetech.Agents.ClaudeCode;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Protocols.ClaudeCode;
using Cerberus.Core.Sessions;

namespace Cerberus.Core.Agents.Services;

internal sealed class ClaudeCodeHistoryReader(ClaudeTranscriptReader reader) : IAgentHistoryReader
{
    public async Task<IReadOnlyList<AgentEntry>> ReadAsync(
        AgentSession agent,
        string workingDirectory,
        int limit,
        CancellationToken ct = default)
    {
        // An agent without a provider session id yields an empty list without touching the
        // transcript reader.
        if (string.IsNullOrWhiteSpace(agent.ProviderSessionId))
        {
            return [];
        }

        var entries = await reader.ReadAsync(workingDirectory, agent.ProviderSessionId, limit, ct);
        return ClaudeTranscriptEntries.ToEntries(entries)
            .Select(MarkRunToolCalls)
            .ToList();
    }

    private static AgentEntry MarkRunToolCalls(AgentEntry entry) =>
        entry is { Role: AgentEntryRole.ToolCall, ToolCallId: not null }
            ? entry with { ApprovalStatus = AgentApprovalStatus.Approved }
            : entry;
}

// Stand-in for outside code (Mythetech.Agents memory): a conversation's entries, kept in order and safe to read while written.
using Mythetech.Agents.Conversations;

namespace Mythetech.Agents.Memory;

public sealed class ConversationLog
{
    private readonly object _lock = new();
    private readonly List<AgentEntry> _entries;

    public ConversationLog(IEnumerable<AgentEntry>? prior = null) => _entries = prior?.ToList() ?? [];

    /// <summary>A copy, so readers never see the list change under them.</summary>
    public IReadOnlyList<AgentEntry> Entries
    {
        get { lock (_lock) return _entries.ToList(); }
    }

    public void Add(AgentEntry entry)
    {
        lock (_lock) _entries.Add(entry);
    }

    /// <summary>Replaces the entry with the same id; false when there is none.</summary>
    public bool Replace(AgentEntry entry)
    {
        lock (_lock)
        {
            var index = _entries.FindIndex(e => e.Id == entry.Id);
            if (index < 0) return false;
            _entries[index] = entry;
            return true;
        }
    }

    public AgentEntry? FindToolCall(string toolCallId)
    {
        lock (_lock) return _entries.LastOrDefault(e => e.ToolCallId == toolCallId);
    }
}

// Stand-in for outside code (Mythetech.Agents Claude Code): turns CLI transcript lines into conversation entries.
using Microsoft.Extensions.AI;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Mythetech.Agents.ClaudeCode;

public static class ClaudeTranscriptEntries
{
    /// <summary>User, assistant and system lines become entries of that role; a tool use becomes a tool call entry
    /// that its later result line joins.</summary>
    public static IEnumerable<AgentEntry> ToEntries(IEnumerable<ClaudeTranscriptLine> lines)
    {
        var entries = new List<AgentEntry>();
        foreach (var line in lines)
        {
            var time = line.Timestamp ?? DateTimeOffset.UtcNow;
            var id = Guid.TryParse(line.Uuid, out var uuid) ? uuid : Guid.NewGuid();
            switch (line.Type)
            {
                case "user" or "assistant" or "system" when !string.IsNullOrEmpty(line.Text):
                    entries.Add(new AgentEntry
                    {
                        Id = id, Timestamp = time, Contents = [new TextContent(line.Text)],
                        Role = line.Type switch { "user" => AgentEntryRole.User, "assistant" => AgentEntryRole.Assistant, _ => AgentEntryRole.System },
                    });
                    break;
                case "tool_use":
                    entries.Add(new AgentEntry
                    {
                        Id = id, Timestamp = time, Role = AgentEntryRole.ToolCall, ToolCallId = line.Id,
                        Contents = [new FunctionCallContent(line.Id ?? id.ToString(), line.Name ?? "tool"), new TextContent(line.Command ?? line.Name ?? "")],
                    });
                    break;
                case "tool_result" when entries.FindLastIndex(e => e.ToolCallId == line.Id && line.Id is not null) is var at and >= 0:
                    entries[at] = entries[at] with
                    {
                        Contents = [.. entries[at].Contents, new FunctionResultContent(line.Id!, line.IsError ? "Error: " + line.Output : line.Output)],
                    };
                    break;
            }
        }
        return entries;
    }
}

namespace Cerberus.Core.Persistence;

/// <summary>
/// Database row mirroring one agent transcript entry. The entry itself is stored as
/// JSON (see <see cref="Mythetech.Agents.Conversations.AgentEntryJson"/>).
/// Only the query columns are real fields.
/// </summary>
internal sealed class AgentTranscriptEntryRecord
{
    public Guid Id { get; set; }

    public Guid AgentId { get; set; }

    /// <summary>
    /// Position within one agent's transcript, starting at 0 and increasing by one per new entry.
    /// </summary>
    public long Ordinal { get; set; }

    /// <summary>
    /// Serialized entry; only Id, AgentId and Ordinal can be queried.
    /// </summary>
    public string Json { get; set; } = string.Empty;
}

using Mythetech.Agents.Conversations;

namespace Cerberus.Core.Agents.Events;

/// <summary>
/// One entry joined a session's transcript. Sent as it lands, so a conversation opened while a
/// reply is still being typed shows the entry arriving rather than nothing until the next open.
/// </summary>
public sealed record AgentTranscriptEvent(Guid AgentId, AgentEntry Entry);

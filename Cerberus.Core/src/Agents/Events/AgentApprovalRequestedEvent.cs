using Mythetech.Agents.Conversations;

namespace Cerberus.Core.Agents.Events;

/// <summary>
/// A tool call of the agent is waiting for the user's decision.
/// </summary>
public sealed record AgentApprovalRequestedEvent(Guid AgentId, PendingApproval Approval);

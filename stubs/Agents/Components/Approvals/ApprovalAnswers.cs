// Stand-in for outside code (Mythetech.Agents components): what the approval and question cards answer with.
using Mythetech.Agents.Conversations;

namespace Mythetech.Agents.Components.Approvals;

/// <summary>The person's decision on a pending tool call or question.</summary>
public sealed record AgentApprovalAnswer(PendingApproval Approval, ApprovalDecision Decision);

/// <summary>Allow this call, and later calls matching the patterns, without asking.</summary>
public sealed record AgentAllowAlways(PendingApproval Approval, IReadOnlyList<string> Patterns);

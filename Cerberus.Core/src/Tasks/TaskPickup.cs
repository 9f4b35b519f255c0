/*
 * Immutable value grouping session, agent and worktree ids with their names and a branch name.
 */
namespace Cerberus.Core.Tasks;

public sealed record TaskPickup(Guid SessionId, string SessionName, Guid AgentId, string AgentName, Guid WorktreeId, string Branch);

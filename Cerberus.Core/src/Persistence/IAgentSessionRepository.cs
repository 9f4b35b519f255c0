/*
 * Storage for AgentSession records, read all at once or by workspace, session or id, written by
 * upsert and deleted singly or per session.
 */
using Cerberus.Core.Sessions;

namespace Cerberus.Core.Persistence;

public interface IAgentSessionRepository
{
    Task<List<AgentSession>> GetAllAsync();
    Task<List<AgentSession>> GetByWorkspaceAsync(Guid workspaceId);
    Task<List<AgentSession>> GetBySessionAsync(Guid sessionId);
    Task<AgentSession?> GetAsync(Guid id);
    Task UpsertAsync(AgentSession agentSession);
    Task DeleteAsync(Guid id);
    Task DeleteBySessionAsync(Guid sessionId);
}

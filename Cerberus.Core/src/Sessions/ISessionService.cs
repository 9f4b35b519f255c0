using Cerberus.Core.Orchestration;

namespace Cerberus.Core.Sessions;

/// <summary>
/// Per-agent sessions, each against one project, as distinct from ISessionManager's sessions.
/// </summary>
public interface ISessionService
{
    /// <summary>
    /// A null baseBranch lets the project's default branch apply; initialPrompt is sent once the
    /// agent starts.
    /// </summary>
    Task<AgentSession> CreateSessionAsync(
        Guid projectId,
        string name,
        string? baseBranch = null,
        string? initialPrompt = null,
        CancellationToken ct = default);

    /// <summary>
    /// Cached in memory; LoadAgentSessionsAsync refreshes it from storage.
    /// </summary>
    IReadOnlyList<AgentSession> GetSessions();
    AgentSession? GetSession(Guid sessionId);

    /// <summary>
    /// Binds a task to an existing agent session; CreateAgentForTaskAsync is the one that starts
    /// work.
    /// </summary>
    Task AssignTaskAsync(Guid sessionId, Guid taskId, CancellationToken ct = default);
    Task SendMessageAsync(Guid sessionId, string message, CancellationToken ct = default);
    /// <summary>
    /// Stops the agent; for a task's agent, CompleteAgentAsync is what stops the card showing in
    /// progress.
    /// </summary>
    Task StopSessionAsync(Guid sessionId, CancellationToken ct = default);
    /// <summary>
    /// Null when the session has no worktree.
    /// </summary>
    Task<Cerberus.Core.Worktrees.Worktree?> GetSessionWorktreeAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// Runs one task in a session, which is what a tab started with a task becomes.
    /// Waits for repository change, which is what gives the agent an isolated workspace.
    /// </summary>
    Task<AgentSession> CreateAgentForTaskAsync(TaskAgentRequest request, CancellationToken ct = default);

    /// <summary>
    /// Records that a task's agent has stopped running. The agent record and its
    /// tab are what keep a task Started after the process is gone — without this,
    /// closing a tab leaves the card saying "in progress" forever, which looks like
    /// the task itself failed rather than its window being closed.
    /// </summary>
    Task CompleteAgentAsync(Guid agentId, CancellationToken ct = default);

    /// <summary>
    /// Starts an agent on a task that already has a worktree — recovery after Cerberus
    /// restarts, and the next step of a self-directing pipeline. Waits for repository change,
    /// which is what gives the agent an isolated workspace.
    /// </summary>
    Task<AgentSession> ContinueAgentForTaskAsync(TaskAgentContinuation request, CancellationToken ct = default);

    /// <summary>
    /// Reloads from storage, dropping whatever the in-memory cache held.
    /// </summary>
    Task LoadAgentSessionsAsync(CancellationToken ct = default);
}

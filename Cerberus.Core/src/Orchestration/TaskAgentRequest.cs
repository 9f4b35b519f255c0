using Cerberus.Core.Tasks;

namespace Cerberus.Core.Orchestration;

/// <summary>
/// What the orchestrator needs to start an agent on a task, and the message that starts it.
/// </summary>
/// <param name="SessionId">The session, for its workspace folder.</param>
/// <param name="SessionName">The session's name, for the worktree path.</param>
/// <param name="SessionSlug">What the session branch is called.</param>
/// <param name="Task">What to do.</param>
/// <param name="TaskSlug">What the worktree and its branch are called, and so stays fixed when the task is edited.</param>
/// <param name="AgentName">Which agent, while every task uses the session's.</param>
/// <param name="BaseBranch">What the worktree cuts from.</param>
/// <param name="Prompt">The first message: the task, and where it was let down.</param>
/// <param name="IsRun">A direct run rather than a session task, so its branch is run and its prompt asks for a commit rather than finish_task.</param>
public sealed record TaskAgentRequest(
    System.Guid SessionId,
    string SessionName,
    string SessionSlug,
    CerberusTask Task,
    string TaskSlug,
    string AgentName,
    string BaseBranch,
    string Prompt,
    bool IsRun = false,
    string? LaunchNote = null);

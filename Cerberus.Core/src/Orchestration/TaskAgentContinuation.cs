using Cerberus.Core.Tasks;

namespace Cerberus.Core.Orchestration;

/// <summary>
/// Tells a task's resumable agent to carry on with it, for the reasons the orchestrator names in its finish: the review turned up issues, the build did not pass, the branch conflicts. Used when there is a session to reach, rather than starting a fresh one whose memory of the work is an injected summary.
/// </summary>
/// <param name="SessionId">The session the agent is supervised by.</param>
/// <param name="SessionName">Its name, which a retry that had to start over uses to rebuild the worktree.</param>
/// <param name="AgentId">The agent the previous attempt used, that its memory is under.</param>
/// <param name="Task">What it is working on.</param>
/// <param name="Message">What is wrong, as the agent already knows it: the review's issues, the tail of a failed check's output, the conflicting files.</param>
public sealed record TaskAgentContinuation(
    System.Guid SessionId,
    string SessionName,
    System.Guid AgentId,
    CerberusTask Task,
    string Message);

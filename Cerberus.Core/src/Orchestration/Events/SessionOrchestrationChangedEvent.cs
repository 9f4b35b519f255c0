namespace Cerberus.Core.Orchestration.Events;

/// <summary>
/// A run's orchestration moved: a task was added, or a landing that was waiting on a worktree started, or a
/// run changed phase. Run screens watch for the session's id.
/// </summary>
public sealed record SessionOrchestrationChangedEvent(Guid SessionId);

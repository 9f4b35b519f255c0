namespace Cerberus.Core.Orchestration;

public enum FinishRefusal
{
    TaskNotFound,
    /// <summary>
    /// The task exists but is not running, so there is no work to record as done.
    /// </summary>
    NotInProgress,
}

public enum PlanningRefusal
{
    TaskNotFound,
    NotARun,
    /// <summary>
    /// Same check as FinishRefusal.NotInProgress; only a running task can be sent back.
    /// </summary>
    NotInProgress,
}

public enum LandingStage
{
    /// <summary>
    /// Stages run in declared order: catch the task branch up, run checks, review, then land.
    /// </summary>
    CatchingUp,
    RunningChecks,
    Reviewing,
    Landing,
}

/// <summary>
/// The gates between running work and its repositories, kept free of the machinery they
/// drive.
///
/// Everything here takes a task already settled and decides or checks; none of it makes
/// one running, which is the split the agent pipeline draws between deciding and driving.
/// </summary>
public interface ISessionOrchestrator
{
    /// <summary>Where a run's landing is under way, if anywhere — the one place a queryer
    /// has to learn that a running task has stopped being asked questions.</summary>
    LandingStage? GetLandingStage(Guid taskId);

    /// <summary>Records that this task's work is done. Answered rather than thrown for a
    /// task that cannot be.</summary>
    Task<FinishRefusal?> FinishAsync(Guid taskId, string summary);

    /// <summary>
    /// Sends a run back: its work is set aside and the reason it was sent back is what its
    /// next agent is given.
    ///
    /// Answered rather than thrown for a task that cannot be reopened — a project may have
    /// been removed since it finished, and that is an answer about what can happen now,
    /// not a defect in the caller.
    /// </summary>
    Task<PlanningRefusal?> NeedsPlanningAsync(Guid taskId, string reason, string findings);

    /// <summary>
    /// Puts a finished run back in front of an agent.
    ///
    /// Everything renews in step but the name: a fresh terminal and conversation, with
    /// review and checks having to pass again from a clean slate. The name is deliberately
    /// not renewed — a task keeps the name it shipped under, so the same run's entries can
    /// be followed into its next cycle.
    ///
    /// Refuses rather than throwing for a run that cannot be reopened: one whose work
    /// has no project left or no terminal identity, and one the user has already taken
    /// to a plan — the work belongs to the plan now, not to the run.
    /// </summary>
    Task ReopenRunAsync(Guid runId, string message);
}

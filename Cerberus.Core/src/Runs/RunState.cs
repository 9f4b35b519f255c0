namespace Cerberus.Core.Runs;

using Cerberus.Core.Landing;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;

/// <summary>
/// What a run is doing, and what someone working one can do about it — the
/// single place that derives a run's status and whether it can be paused,
/// reopened or promoted.
/// </summary>
public static class RunState
{
    /// <summary>The run's one status, read off the session, its task and its
    /// agent (<paramref name="agent"/> may be null).  <paramref name="slotFree"/>
    /// is whether a run could start now, which decides the status of a run
    /// whose task is still pending.</summary>
    public static RunStatus Of(Session run, CerberusTask? task, AgentSession? agent, bool slotFree)
    {
        // Handing over the branch outlives everything that came before it —
        // the state a run was promoted from is history, the branch is not.
        if (run.PromotedAt != null)
        {
            return RunStatus.Promoted;
        }

        // Checked after promotion, so a paused run that was promoted still reads Promoted.
        if (run.Status == SessionStatus.Paused)
        {
            return RunStatus.Paused;
        }

        // No task yet means Starting, whatever the agent is doing.
        return task is null
            ? RunStatus.Starting
            : task.Status switch
            {
                TaskStatus.Pending => slotFree ? RunStatus.Starting : RunStatus.WaitingForSlot,
                TaskStatus.InProgress => WaitsOnPerson(agent) ? RunStatus.NeedsYou : RunStatus.Working,
                TaskStatus.InReview => RunStatus.Checking,
                TaskStatus.Blocked => string.IsNullOrWhiteSpace(task.PlanningFindings)
                    ? RunStatus.Blocked
                    : RunStatus.NeedsPlanning,
                _ => Completed(run, task),
            };
    }

    /// <summary>Whether the run's work can be reopened, given its status, its
    /// landing and its agent.</summary>
    public static bool CanReopen(RunStatus status, SessionLanding landing, AgentSession agent) =>
        status switch
        {
            RunStatus.ReadyToReview or RunStatus.ChangesNotPushed => true,
            // A run that is no longer working.
            RunStatus.Blocked or RunStatus.NeedsPlanning => agent?.State.IsLive() != true,
            // Landed work reopens unless it was merged locally.
            RunStatus.Landed => landing?.Method != LandingMethod.MergeLocally,
            _ => false,
        };

    /// <summary>Whether the run can be paused: it is running, with a task that
    /// has not finished.</summary>
    public static bool CanPause(Session run, CerberusTask? task) =>
        run.Status == SessionStatus.Running && task?.Status is
            TaskStatus.Pending or TaskStatus.InProgress or TaskStatus.InReview;

    /// <summary>Whether the run can be promoted: it has work to hand over, and
    /// has not already been landed.</summary>
    public static bool CanPromote(RunStatus status, SessionLanding landing) =>
        landing == null && status is RunStatus.ReadyToReview or RunStatus.Blocked or RunStatus.NeedsPlanning;

    /// <summary>
    /// Null agent never waits on a person, so an in-progress task with no agent reads Running.
    /// </summary>
    private static bool WaitsOnPerson(AgentSession agent) =>
        agent is { NeedsAttention: true, AttentionType: AttentionType.WaitingForConfirmation or AttentionType.NeedsClarification };

    private static RunStatus Completed(Session run, CerberusTask task)
    {
        // Landing is read from the repo the task targets, the same lookup RunSummary.Landing uses.
        var landing = run.RepoFor(task.TargetProjectId)?.Landing;
        if (landing is null)
        {
            return RunStatus.ReadyToReview;
        }

        // A local merge is Landed regardless of completion and push times.
        if (landing.Method == LandingMethod.MergeLocally)
        {
            return RunStatus.Landed;
        }

        // Work completed after the last push, e.g. completed 10:05 and pushed 10:00, is
        // ChangesNotPushed. If either time is null the comparison is false, giving Landed.
        return task.CompletedAt > landing.PushedAt ? RunStatus.ChangesNotPushed : RunStatus.Landed;
    }
}

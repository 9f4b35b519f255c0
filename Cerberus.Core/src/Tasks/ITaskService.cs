using Cerberus.Core.Orchestration;

namespace Cerberus.Core.Tasks;

/// <summary>
/// Every method acts on the active workspace, and each write also rewrites the task's Markdown
/// file.
/// </summary>
public interface ITaskService
{
    /// <summary>Loads tasks for the active workspace from storage.</summary>
    Task<IReadOnlyList<CerberusTask>> LoadTasksAsync(CancellationToken ct = default);

    /// <summary>Creates a task in the active workspace and writes its Markdown file.</summary>
    Task<CerberusTask> CreateTaskAsync(CreateTaskRequest request, CancellationToken ct = default);

    /// <summary>
    /// Replaces every editable field of a task and writes its Markdown file.
    ///
    /// Status, pickup and timestamps are deliberately untouched — they are owned by
    /// <see cref="ChangeStatusAsync"/> and its callers, and an editor must not be able
    /// to move a task by saving it.
    /// </summary>
    Task UpdateTaskAsync(CerberusTask task, CancellationToken ct = default);

    /// <summary>Changes a task's status, bumps its updated timestamp, and rewrites its Markdown file.</summary>
    Task<CerberusTask> ChangeStatusAsync(Guid taskId, TaskStatus status, CancellationToken ct = default);

    /// <summary>
    /// Writes a status an agent reached on its own, bypassing the guards in
    /// <see cref="ChangeStatusAsync"/> and <see cref="DetachFromSessionAsync"/>.
    /// Detaching first would take the assignment with it.
    /// </summary>
    Task<CerberusTask> ReconcileAgentStatusAsync(
        Guid taskId,
        TaskStatus status,
        bool clearAssignment,
        TaskChangeSource source,
        CancellationToken ct = default);

    /// <summary>
    /// Starts work on a task, recording who picked it up, with what and when.
    /// </summary>
    Task<CerberusTask> PickUpAsync(Guid taskId, TaskPickup pickup, CancellationToken ct = default);

    /// <summary>Removes a task from its session, records the outcome, and clears the assignment.</summary>
    Task DetachFromSessionAsync(Guid taskId, bool forgetWorktree, CancellationToken ct = default);

    /// <summary>
    /// Sets the tasks this one cannot start until finished, and writes their Markdown file.
    /// Duplicates are dropped. The service does not search for cycles and infer a priority:
    /// data that already contradicts itself gets a question, not a guess.
    /// </summary>
    Task SetDependenciesAsync(Guid taskId, IReadOnlyList<Guid> dependsOn, CancellationToken ct = default);

    /// <summary>Every recorded change to a task's status, oldest first. See <c>task-history.md</c>.</summary>
    Task<IReadOnlyList<TaskStatusChange>> GetHistoryAsync(Guid taskId, CancellationToken ct = default);

    /// <summary>The same, for a batch of tasks: for summaries, which only want each one's latest change.</summary>
    Task<IReadOnlyList<TaskStatusChange>> GetHistoryAsync(IEnumerable<Guid> taskIds, CancellationToken ct = default);

    /// <summary>
    /// Its history stays, since that is kept by task id.
    /// </summary>
    Task DeleteTaskAsync(Guid taskId, CancellationToken ct = default);
    /// <summary>
    /// Matches the stored status exactly; no grouping of related statuses.
    /// </summary>
    Task<IReadOnlyList<CerberusTask>> GetTasksByStatusAsync(TaskStatus status, CancellationToken ct = default);
    /// <summary>
    /// What counts as available is the repository's GetAvailableAsync rule.
    /// </summary>
    Task<IReadOnlyList<CerberusTask>> GetAvailableTasksAsync(CancellationToken ct = default);
    /// <summary>
    /// Null for an unknown id, in this workspace or elsewhere.
    /// </summary>
    Task<CerberusTask?> GetTaskAsync(Guid taskId, CancellationToken ct = default);

    /// <summary>
    /// Resolves where a task's Markdown file lives from its TaskType and the workspace.
    /// Used by the service itself and by path-drift recovery, so the two never disagree.
    /// </summary>
    string GetTaskFilePath(CerberusTask task);

    /// <summary>
    /// Records what a task's agent did when it stopped — the summary on the task file.
    ///
    /// This is what lets a task tell "waiting on me" apart from "finished": when the agent
    /// process exits, nothing else knows whether it wrote what it was asked to.
    /// </summary>
    Task RecordFinishAsync(Guid taskId, string summary, CancellationToken ct = default);

    /// <summary>
    /// Reopens work for another agent pass ("Needs planning").
    ///
    /// A fresh conversation and working copy, with the message this pass produced fed into
    /// the prompt beside the original task.
    ///
    /// Returns the task as it now stands rather than the one it was asked about. Every
    /// caller wants the recorded status, reason and feedback afterwards, and handing back
    /// the pre-reopen snapshot made it easy to notify about the state that no longer
    /// exists.
    /// </summary>
    Task<CerberusTask> ReopenAsync(Guid taskId, string message, CancellationToken ct = default);

    /// <summary>
    /// Spends the one-shot message of a reopened task's next attempt.
    ///
    /// Called once the agent has been handed the prompt rather than when it is built:
    /// a fork that agent selection then refuses would otherwise leave the window showing
    /// an empty text box while the tooltip still promised the message would run.
    /// </summary>
    Task ClearPendingMessageAsync(Guid taskId, CancellationToken ct = default);

    /// <summary>
    /// Records that a spec creation turn was sent back to planning and why.
    /// </summary>
    Task RecordPlanningFindingsAsync(Guid taskId, string findings, CancellationToken ct = default);

    /// <summary>
    /// Sets how many review rounds a round of work is allowed. The allowance travels with
    /// the task, so a recovery path that builds a fresh one starts no allowance of its own.
    /// </summary>
    Task SetVerifyRoundsAsync(Guid taskId, int rounds, CancellationToken ct = default);

    /// <summary>
    /// Records a review's verdict against the diff it read. The round is counted here and
    /// nowhere else: this is the one place both the agent path and the harness path pass
    /// through, so neither can advance the count on its own.
    /// </summary>
    Task RecordReviewAsync(Guid taskId, TaskReview review, CancellationToken ct = default);

    /// <summary>
    /// Replaces the whole model configuration of one task, under the same rule
    /// <see cref="UpdateTaskAsync"/> applies to every other editable field.
    /// There is no "change only the effort" spelling: a caller carries the
    /// configuration it means, so the surviving fields are always its own choice
    /// rather than whatever the row happened to hold.
    /// </summary>
    Task SetModelAsync(Guid taskId, Mythetech.Agents.Models.AgentModel model, Mythetech.Agents.Models.AgentEffort? effort, CancellationToken ct = default);
}

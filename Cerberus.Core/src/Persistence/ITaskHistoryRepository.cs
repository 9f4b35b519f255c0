using Cerberus.Core.Tasks;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Append-only, keyed by the task it is about rather than by workspace: deleting a
/// project or two projects sharing a folder are both routine, and neither is a reason
/// to lose what happened to a task. See task-history.md for the model.
/// </summary>
public interface ITaskHistoryRepository
{
    /// <summary>
    /// Never updates or removes an entry; a change is only ever added.
    /// </summary>
    Task AppendAsync(TaskStatusChange change);

    /// <summary>Most recent first, so the part that matters on a busy task never needs
    /// everything loaded.</summary>
    Task<List<TaskStatusChange>> GetForTaskAsync(Guid taskId);

    /// <summary>What the Tasks page summarises: a task's latest change, read in one
    /// query rather than once a task.</summary>
    Task<List<TaskStatusChange>> GetForTasksAsync(IEnumerable<Guid> taskIds);
}

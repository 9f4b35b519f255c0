using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Dashboard;

// The session burndown: remaining work against time. "Remaining" is a property of a moment, so the
// line is a replay of the session's tasks — every joined task counts, every completion subtracts.
// A task that joined before the session started counts from the start, so the line begins at the
// start of a session already worked on. When several events land at one instant, joins apply first
// and status changes follow in the store's sequence.
public static class Burndown
{
    // One change in the line: the task joins the session's remaining work, or its completion moves.
    private readonly record struct Event(DateTime At, long Order, Guid TaskId, bool IsJoin, bool Completes);

    // Null when the session has no start: a parked session has no burndown to draw.
    public static SessionBurndown? For(
        Session session,
        IReadOnlyList<string> repoNames,
        IReadOnlyList<CerberusTask> tasks,
        IReadOnlyList<TaskStatusChange> history,
        DateTime nowUtc) {
        // A session with no start time gets no burndown, so callers drop it rather than draw an
        // empty line.
        if (session.StartedAt is not { } start) return null;
        var sessionTasks = PulseMetrics.TasksOf(session, tasks.ToDictionary(t => t.Id));
        var joined = sessionTasks.Select(t => t.Id).ToHashSet();
        // Only changes to this session's tasks feed the replay and the active-time measure;
        // changes to other tasks are ignored.
        var statusChanges = history.Where(c => joined.Contains(c.TaskId)).ToList();
        return new SessionBurndown(
            session.Id,
            session.Name,
            SessionRepoNames.Label(repoNames) ?? string.Empty,
            repoNames,
            session.Status,
            start,
            sessionTasks.Count,
            sessionTasks.Count(t => t.Status != TaskStatus.Completed),
            sessionTasks.Count(t => t.Status == TaskStatus.Blocked),
            SessionActiveTime.Measure(statusChanges, nowUtc),
            Points(start, nowUtc, sessionTasks, statusChanges));
    }

    private static List<BurndownPoint> Points(
        DateTime start,
        DateTime end,
        List<CerberusTask> tasks,
        List<TaskStatusChange> history) {
        var joined = new HashSet<Guid>();
        var completed = new HashSet<Guid>();
        var events = new List<Event>();

        // A task with no join time counts from its creation.
        foreach (var task in tasks) {
            var at = task.JoinedSessionAt ?? task.CreatedAt;
            // A task that joined at or before the start counts in the opening value instead of
            // becoming a step at the start instant.
            if (at <= start) joined.Add(task.Id);
            else events.Add(new Event(at, long.MinValue, task.Id, IsJoin: true, Completes: false));
        }
        // Replaying in store sequence lets a later change override an earlier one, so a task
        // reopened before the start is not counted as done.
        foreach (var change in history.OrderBy(c => c.Sequence))
        {
            var completes = change.To == TaskStatus.Completed;
            if (change.At <= start) Apply(completed, change.TaskId, completes);
            else events.Add(new Event(change.At, change.Sequence, change.TaskId, IsJoin: false, Completes: completes));
        }

        // A completion for a task that has not joined yet is held until the join, and only then
        // lowers the count.
        int Remaining() => joined.Count(id => !completed.Contains(id));

        var points = new List<BurndownPoint> { new(start, Remaining()) };
        // Events after now are dropped; equal instants are grouped so one point reflects every
        // change made at that moment.
        foreach (var instant in events.Where(e => e.At <= end).GroupBy(e => e.At).OrderBy(g => g.Key)) {
            // Joins carry long.MinValue as their order, so they apply before any status change at
            // the same instant.
            foreach (var e in instant.OrderBy(e => e.Order)) {
                if (e.IsJoin) joined.Add(e.TaskId);
                else Apply(completed, e.TaskId, e.Completes);
            }
            var remaining = Remaining();
            // A point is added only when the count moves, so a complete-then-reopen within one
            // instant adds no step.
            if (remaining != points[^1].Remaining) points.Add(new BurndownPoint(instant.Key, remaining));
        }
        return points;
    }

    /// <summary>
    /// Leaving Completed removes the task again, so a reopened task counts as remaining.
    /// </summary>
    private static void Apply(HashSet<Guid> completed, Guid taskId, bool completes) {
        if (completes) completed.Add(taskId);
        else completed.Remove(taskId);
    }
}

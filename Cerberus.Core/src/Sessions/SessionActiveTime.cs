/*
 * Adds up how long any task in a session was in progress, counting time where several tasks
 * overlap only once. Each task's changes, ordered by sequence, become in-progress intervals; empty
 * or backward ones are dropped, and the rest are sorted by start and merged into a union whose
 * length is the total.
 */
using Cerberus.Core.Tasks;

namespace Cerberus.Core.Sessions;

public static class SessionActiveTime
{
    public static TimeSpan Measure(IEnumerable<TaskStatusChange> changes, DateTime now)
    {
        var merged = changes
            .GroupBy(change => change.TaskId)
            .SelectMany(task => InProgressIntervals(task.OrderBy(change => change.Sequence), now))
            .Where(interval => interval.End > interval.Start)
            .OrderBy(interval => interval.Start);

        var total = TimeSpan.Zero;
        (DateTime Start, DateTime End)? current = null;
        foreach (var interval in merged)
        {
            // An interval starting at or before the open one's end extends it: 1:00–3:00 then
            // 2:00–5:00 become 1:00–5:00, adding three hours once.
            if (current is { } pending && interval.Start <= pending.End)
            {
                current = (pending.Start, interval.End > pending.End ? interval.End : pending.End);
                continue;
            }

            if (current is { } completed)
                total += completed.End - completed.Start;

            current = interval;
        }

        if (current is { } remaining)
            total += remaining.End - remaining.Start;
        return total;
    }

    private static IEnumerable<(DateTime Start, DateTime End)> InProgressIntervals(
        IEnumerable<TaskStatusChange> changes,
        DateTime now)
    {
        DateTime? openedAt = null;
        foreach (var change in changes)
        {
            // A repeated InProgress keeps the first start, and any other status closes the
            // interval.
            if (change.To == Tasks.TaskStatus.InProgress)
                openedAt ??= change.At;
            else if (openedAt is { } start)
            {
                yield return (start, change.At);
                openedAt = null;
            }
        }

        if (openedAt is { } remaining)
            yield return (remaining, now);
    }
}

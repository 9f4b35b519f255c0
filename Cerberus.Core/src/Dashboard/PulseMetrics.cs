using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using SessionTotals = Cerberus.Core.Landing.SessionTotals;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Dashboard;

/// <summary>
/// The headline tiles of the Pulse tab, and the per-session spend table under
/// Burn/time. Pure calculation over the data Cerberus already persists: tasks, sessions,
/// agent sessions and the status-change timeline.
/// </summary>
public static class PulseMetrics
{
    /// <summary>
    /// Tasks that reached an accepted <see cref="TaskStatus.Completed"/> in each calendar
    /// day of the range, read from the matching status changes.
    /// </summary>
    public static IReadOnlyList<DayCount> CompletedPerDay(
        IReadOnlyDictionary<Guid, TaskStatusChange> landed,
        int rangeDays,
        DateTime nowUtc,
        TimeZoneInfo zone)
    {
        var range = DashboardRange.Ending(nowUtc, rangeDays, zone);

        // Days are keyed through the range's zone, so a change just after local midnight counts on
        // the new local day. Days with no landings come out as 0 in the result.
        var perDay = landed.Values
            .GroupBy(change => range.DayOf(change.At))
            .ToDictionary(day => day.Key, day => day.Count());

        return
        [
            .. range.Days()
                .Select(day => new DayCount(day, perDay.GetValueOrDefault(day))),
        ];
    }

    /// <summary>
    /// Spend per session, for the sessions started in the range. Runs are not
    /// sessions, so they come back as one row that keeps Burn/time's spend table
    /// honest about where the money went.
    /// </summary>
    public static IReadOnlyList<SessionSpend> Spend(
        IReadOnlyList<Session> sessions,
        IReadOnlyList<AgentSession> agents,
        IReadOnlyList<CerberusTask> tasks,
        IReadOnlyDictionary<Guid, TaskStatusChange> landed,
        int rangeDays,
        DateTime nowUtc,
        TimeZoneInfo zone)
    {
        var range = DashboardRange.Ending(nowUtc, rangeDays, zone);
        var tasksById = tasks.ToDictionary(task => task.Id);

        // Sessions with no StartedAt never appear, even if they spent money inside the range.
        var rows = sessions
            .Where(session => session.StartedAt is { } started && range.Contains(started))
            .ToList()
            .Select(session =>
            {
                var sessionTasks = TasksOf(session, tasksById);
                // Only a Landed session uses its landing totals; then tasks total is landed plus
                // dropped from those totals, not the size of its task list. Other sessions count
                // from their tasks and the landed map.
                var totals = session.Status == SessionStatus.Landed
                    ? SessionTotals.Sum(session.Repos.Select(repo => repo.Landing?.Totals).OfType<SessionTotals>())
                    : null;

                return (Kind: session.Kind,
                    Spend: new SessionSpend(
                        session.Id,
                        session.Name,
                        session.Status,
                        totals?.TasksLanded ?? sessionTasks.Count(task => landed.ContainsKey(task.Id)),
                        totals is { } outcome ? outcome.TasksLanded + outcome.TasksDropped : sessionTasks.Count,
                        SessionCost.Of(session, agents, sessionTasks),
                        Runs: 0));
            })
            .ToList();

        var sessionRows = rows
            .Where(row => row.Kind == SessionKind.Session)
            .Select(row => row.Spend)
            .ToList();

        // Runs fold into one synthetic row with Guid.Empty as its id; its Runs field counts them,
        // while real session rows keep Runs at 0, which is how Tiles tells sessions from runs.
        if (rows.Where(row => row.Kind == SessionKind.Run).Select(row => row.Spend).ToList() is { Count: > 0 } runs)
        {
            sessionRows.Add(new SessionSpend(
                Guid.Empty,
                "Runs",
                runs.Any(run => run.Status == SessionStatus.Running)
                    ? SessionStatus.Running
                    : SessionStatus.Landed,
                runs.Sum(run => run.TasksLanded),
                runs.Sum(run => run.TasksTotal),
                runs.Sum(run => run.CostUsd),
                runs.Count));
        }

        // Highest cost first; equal costs fall back to name, ignoring case, so the order stays
        // stable between refreshes.
        return sessionRows
            .OrderByDescending(spend => spend.CostUsd)
            .ThenBy(spend => spend.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The tasks a session ran, in the order of its task ids; ids that no longer
    /// match a task are skipped rather than guessed at.
    /// </summary>
    internal static List<CerberusTask> TasksOf(Session session, IReadOnlyDictionary<Guid, CerberusTask> tasksById) =>
        session.TaskIds
            .Distinct()
            .Select(id => tasksById.GetValueOrDefault(id))
            .OfType<CerberusTask>()
            .ToList();

    /// <summary>
    /// The headline tiles: landed count, median task time, first-time landings and
    /// usage, each with its daily trend where it has one.
    /// </summary>
    public static PulseTiles Tiles(
        IReadOnlyList<CerberusTask> tasks,
        IReadOnlyList<TaskStatusChange> history,
        IReadOnlyDictionary<Guid, TaskStatusChange> landed,
        IReadOnlyList<SessionSpend> spend,
        int rangeDays,
        DateTime nowUtc,
        TimeZoneInfo zone)
    {
        var range = DashboardRange.Ending(nowUtc, rangeDays, zone);
        var perDay = CompletedPerDay(landed, rangeDays, nowUtc, zone);
        var tasksById = tasks.ToDictionary(task => task.Id);
        var everBlocked = history
            .Where(change => change.To == TaskStatus.Blocked)
            .Select(change => change.TaskId)
            .ToHashSet();

        // A landing whose task is no longer in the task list is skipped, so it counts toward
        // Landed but not toward median time or first-time landings.
        var wins = landed.Values
            .Where(change => range.Contains(change.At) && tasksById.ContainsKey(change.TaskId))
            .Select(change =>
            {
                var task = tasksById[change.TaskId];

                // Tasks without a StartedAt get no time: they fall out of the median
                // instead of reporting an invented duration.
                var took = TimeTaken(task, change);

                // Landed first time over: never bounced by verify, never Blocked.
                var firstTime = task.VerifyRounds == 0 && !everBlocked.Contains(task.Id);
                return new Landing(range.DayOf(change.At), took, firstTime);
            })
            .ToList();

        var fullRows = wins.Where(landing => landing.Took is not null).ToList();
        // Usage and the cost per task both come from the spend rows, so they cover sessions
        // started in the range rather than landings in it; Landed above counts landings instead
        // and can differ.
        var usage = spend.Sum(session => session.CostUsd);
        var landedCount = spend.Sum(session => session.TasksLanded);

        return new PulseTiles(
            Completed: perDay.Sum(day => day.Count),
            CompletedTrend: perDay.Select(day => (double)day.Count).ToList(),
            MedianTaskTime: Median(fullRows.Select(landing => landing.Took!.Value)),
            MedianTaskTimeTrend: fullRows
                .GroupBy(landing => landing.Day)
                .OrderBy(day => day.Key)
                .Select(day => Median(day.Select(landing => landing.Took!.Value)) is { } median
                    ? median.TotalMinutes
                    : (double?)null)
                .OfType<double>().ToList(),
            FirstTimePass: wins.Count(landing => landing.FirstTime),
            FirstTimePassTrend: wins
                .GroupBy(landing => landing.Day)
                .OrderBy(day => day.Key)
                .Select(day => (double)day.Count(landing => landing.FirstTime) / day.Count())
                .ToList(),
            SpendUsd: usage,
            SpendSessions: spend.Count(row => row.Runs == 0),
            spend.Sum(row => row.Runs),
            CostPerTaskUsd: landedCount <= 0 ? null : usage / landedCount);
    }

    /// <summary>
    /// The lane counts of the open tasks, and how many dependency-met tasks are
    /// still waiting for a worker.
    /// </summary>
    public static OpenTasks Open(IReadOnlyList<CerberusTask> tasks)
    {
        var pending = tasks.Where(task => task.Status is TaskStatus.Pending).ToList();
        // Readiness is judged against the whole task list, so the dependencies of a pending task
        // are looked up among all tasks, open or not.
        var ready = pending.Count(task => TaskReadiness.IsReady(task, tasks));

        return new OpenTasks(
            InReview: tasks.Count(task => task.Status is TaskStatus.InReview),
            InProgress: tasks.Count(task => task.Status is TaskStatus.InProgress),
            Blocked: tasks.Count(task => task.Status is TaskStatus.Blocked),
            PendingReady: ready,
            PendingWaiting: pending.Count - ready);
    }

    /// <summary>
    /// Wall-clock from a task's claim to its landing. Null when the claim time is
    /// missing or the span is not positive.
    /// </summary>
    private static TimeSpan? TimeTaken(CerberusTask task, TaskStatusChange landed)
    {
        if (task.StartedAt is not { } started)
            return null;

        // CompletedAt wins over the landing time when set; a task claimed at 09:00 and completed
        // at 09:45 takes 45 minutes even if it landed at 10:30.
        var took = (task.CompletedAt ?? landed.At) - started;
        return took > TimeSpan.Zero ? took : null;
    }

    private static TimeSpan? Median(IEnumerable<TimeSpan> times)
    {
        var sorted = times.Order().ToList();
        if (sorted.Count == 0)
            return null;

        var mid = sorted.Count / 2;
        // An even count averages the two middle values: 10, 20, 30 and 40 minutes give 25 minutes.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <param name="FirstTime">Landed without a verify round and never Blocked.</param>
    private sealed record Landing(DateOnly Day, TimeSpan? Took, bool FirstTime);
}

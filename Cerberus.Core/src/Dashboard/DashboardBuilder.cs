/*
 * Builds the home page snapshot from the dashboard input, and scopes the change-history query that
 * feeds it. Landed changes are derived from history once and shared by the spend, tile and per-day
 * metrics, and the spend list is computed once and reused by the tiles and the spend rows. The
 * GetStarted view is chosen only when there are no tasks and no sessions.
 */
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;

namespace Cerberus.Core.Dashboard;

// Projects the dashboard's inputs into the snapshot the home page renders.
public static class DashboardBuilder
{
    private const int MaxBurndowns = 4;
    private const int MaxSpendRows = 5;

    public static DashboardSnapshot Build(DashboardInput input, int rangeDays, DateTime nowUtc, TimeZoneInfo zone) {
        var landedById = TaskLanding.LandedChanges(input.History);
        // Spend is built before the snapshot because the tiles also take it; only its first five
        // rows are kept for display.
        var spend = PulseMetrics.Spend(
            input.Sessions, input.Agents, input.Tasks, landedById, rangeDays, nowUtc, zone);
        // The get-started panel is computed for either view, so the snapshot always carries one.
        return new DashboardSnapshot(
            input.Tasks.Count == 0 && input.Sessions.Count == 0 ? DashboardView.GetStarted : DashboardView.Pulse,
            rangeDays,
            DashboardRange.Ending(nowUtc, rangeDays, zone).Last,
            NextSteps.For(input),
            PulseMetrics.Tiles(input.Tasks, input.History, landedById, spend, rangeDays, nowUtc, zone),
            PulseMetrics.CompletedPerDay(landedById, rangeDays, nowUtc, zone),
            PulseMetrics.Open(input.Tasks),
            Burndowns(input, nowUtc),
            spend.Take(MaxSpendRows).ToList(),
            GetStartedFor(input));
    }

    // The change-history query scopes to the tasks the dashboard shows: the range's completers plus
    // every task in a running or paused session, instead of the store's entire change history.
    public static IReadOnlyList<Guid> HistoryTaskIds(
        IReadOnlyList<CerberusTask> tasks, IReadOnlyList<Session> sessions, int rangeDays, DateTime nowUtc, TimeZoneInfo zone) {
        var range = DashboardRange.Ending(nowUtc, rangeDays, zone);
        // Session task ids are filtered against this set, so ids of tasks not in the input are
        // dropped.
        var taskIds = tasks.Select(t => t.Id).ToHashSet();
        // Distinct keeps a task that both completed in range and sits in an active session from
        // appearing twice.
        return tasks
            .Where(t => t.CompletedAt is { } at && range.Contains(at))
            .Select(t => t.Id)
            .Concat(SessionKinds.OnlySessions(sessions)
                .Where(s => s.Status is SessionStatus.Running or SessionStatus.Paused)
                .SelectMany(s => s.TaskIds)
                .Where(taskIds.Contains))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Sessions without a start yield null from Burndown.For and are removed before Take, so they
    /// never use up one of the four slots; the oldest-started sessions win.
    /// </summary>
    private static List<SessionBurndown> Burndowns(DashboardInput input, DateTime nowUtc) =>
        SessionKinds.OnlySessions(input.Sessions)
            .Where(s => s.Status is SessionStatus.Running or SessionStatus.Paused)
            .OrderBy(s => s.StartedAt)
            .Select(s => Burndown.For(s, SessionRepoNames.Of(s, input.Repos), input.Tasks, input.History, nowUtc))
            .OfType<SessionBurndown>()
            .Take(MaxBurndowns)
            .ToList();

    private static GetStarted? GetStartedFor(DashboardInput input) {
        // The newest draft or planning plan; with none, the plan id and title stay null.
        var plan = input.Plans
            .Where(p => p.Status is PlanStatus.Draft or PlanStatus.Planning)
            .MaxBy(p => p.CreatedAt);
        // Repos that have no check recorded yet.
        var reposWithChecks = input.Checks.Select(c => c.ProjectId).ToHashSet();
        return new GetStarted(
            plan?.Id,
            plan?.Title,
            input.ClaudeReady,
            input.Repos.Where(repo => !reposWithChecks.Contains(repo.Id)).OrderBy(repo => repo.Order).ToList(),
            input.ReviewFinishedTasks);
    }
}

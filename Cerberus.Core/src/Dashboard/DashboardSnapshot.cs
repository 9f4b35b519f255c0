using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;

namespace Cerberus.Core.Dashboard;

/// <summary>
/// One coherent reading of the whole fleet, handed to the view as a unit. Every number here
/// is computed over the same inputs, so the tiles cannot disagree with the burn-down.
/// </summary>
public sealed record DashboardSnapshot(
    DashboardView View,
    int RangeDays,
    DateOnly Today,

    /// <summary>Actionable tasks, sessions first, then plan impact.</summary>
    IReadOnlyList<NextStep> NextSteps,

    PulseTiles Tiles,

    /// <summary>Every day in range, oldest first, zero-filled — each point sits on its own day.</summary>
    IReadOnlyList<DayCount> CompletedPerDay,
    OpenTasks OpenTasks,
    IReadOnlyList<SessionBurndown> Burndowns,

    /// <summary>Spend per session, descending. Empty when nothing was attributed.</summary>
    IReadOnlyList<SessionSpend> SpendBySession,
    GetStarted GetStarted)
{
    /// <summary>Asks whose outcome depends on the human.</summary>
    public int NeedsYouCount => NextSteps.Count(step => step.NeedsYou);

    /// <summary>Everything at zero — what the fallback period renders before the first snapshot lands.</summary>
    public static DashboardSnapshot Empty(int rangeDays) => new(
        View: DashboardView.GetStarted,
        RangeDays: rangeDays,
        Today: default,
        NextSteps: [],
        Tiles: new PulseTiles(0, [], null, [], 0, [], 0, 0, 0, null),
        CompletedPerDay: [],
        OpenTasks: new OpenTasks(0, 0, 0, 0, 0),
        Burndowns: [],
        SpendBySession: [],
        GetStarted: new GetStarted(null, null, null, [], true));
}

using Cerberus.Core.Sessions;

namespace Cerberus.Core.Dashboard;

/// <summary>
/// One session's landed-task burndown — the data the Burndown view
/// plots: every point a task going done, against the session's total task
/// count. Derived by <see cref="BurndownQuery"/> from the per-task
/// <c>landed_spec</c> validation events the Runner already records on landing,
/// so drawing this chart needed no new producer on the hot path.
/// </summary>
/// <remarks>
/// A complete session and one mid-flight share this shape; a session cancelled
/// partway keeps a non-zero remainder forever, which is correct — its tasks
/// really did not finish.
/// </remarks>
public sealed record SessionBurndown(
    Guid SessionId,
    string Name,
    string RepoName,
    /// <summary>Every repo the session runs against, primary first.</summary>
    IReadOnlyList<string> RepoNames,
    SessionStatus Status,
    DateTime StartedAt,

    /// <summary>
    /// The session's planned task count — the burndown's starting height.
    /// Floored at the number of landings actually recorded, so an old run
    /// whose tasks were never persisted still has a bar to stand on instead of
    /// drawing a "complete" session that never moved.
    /// </summary>
    int Total,

    /// <summary>Tasks not yet landed, after the last recorded landing.</summary>
    int Remaining,

    /// <summary>Done or cancelled tasks whose dependencies never resolved.</summary>
    int Blocked,

    /// <summary>Cumulative active run time at the last landing — the idle gap that parks a paused session is excluded, so the time axis is run time, not the calendar.</summary>
    TimeSpan Active,
    IReadOnlyList<BurndownPoint> Points);

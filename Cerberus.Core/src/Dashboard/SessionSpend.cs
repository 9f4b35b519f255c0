using Cerberus.Core.Sessions;

namespace Cerberus.Core.Dashboard;

/// <summary>
/// One session's measured spend: its dollar figure, the tasks it produced, and
/// the session itself so the row links somewhere. <see cref="SpendQuery"/>
/// filters to sessions that actually recorded a figure.
/// </summary>
public sealed record SessionSpend(
    Guid SessionId,
    string Name,
    SessionStatus Status,

    /// <summary>Work that made it through review and landed on its branch — merged.</summary>
    int TasksLanded,

    /// <summary>Every task the session planned, whatever became of it.</summary>
    int TasksTotal,
    double CostUsd,

    /// <summary>
    /// Agent runs the dollar figure is summed over. Work that was planned but
    /// never started has spent nothing and has no row here.
    /// </summary>
    int Runs = 0);

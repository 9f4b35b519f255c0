namespace Cerberus.Core.Dashboard;

/// <summary>
/// Pulse's derived, read-only stat tiles. Pure derivation over the
/// existing signals — the same completed/landed sessions the landed-specs
/// report reads, plus the <see cref="SpendCurrency"/> figures the Spend page
/// shows. Nothing here is stored, so there is no second count to drift.
/// </summary>
/// <remarks>
/// Each tile carries its own value and sparkline together, so a page cannot
/// present a trend that describes a different quantity than its number.
/// </remarks>
public sealed record PulseTiles(
    int Completed,
    IReadOnlyList<double> CompletedTrend,
    TimeSpan? MedianTaskTime,
    IReadOnlyList<double> MedianTaskTimeTrend,
    int FirstTimePass,
    IReadOnlyList<double> FirstTimePassTrend,
    double SpendUsd,
    int SpendSessions,
    int SpendRuns,
    double? CostPerTaskUsd)
{
    /// <summary>
    /// Share of completed sessions that met final review first time, 0..1.
    /// Null when nothing has completed: "0% first-time" would read as a
    /// failure rate before any session has had the chance to finish.
    /// </summary>
    public double? FirstTimePassShare => Completed > 0 ? (double)FirstTimePass / Completed : null;
}

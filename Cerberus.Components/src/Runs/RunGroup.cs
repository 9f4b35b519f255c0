namespace Cerberus.Components.Runs;

using System.Linq;
using Cerberus.Core.Runs;

/// <summary>One row of the Runs summary — the runs that target a single repo.</summary>
public sealed record RunGroup(string Name, IReadOnlyList<RunSummary> Runs)
{
    public const string RemovedRepoName = "Removed repo";

    /// <summary>
    /// Runs are sorted newest first before grouping, so each group keeps that order and groups
    /// appear in order of their newest run. Runs with no repo share one group.
    /// </summary>
    public static IReadOnlyList<RunGroup> Of(IEnumerable<RunSummary> runs) =>
        [.. runs.OrderByDescending(r => r.Run.CreatedAt)
            .GroupBy(r => r.Repo?.Name ?? RemovedRepoName)
            .Select(g => new RunGroup(g.Key, [.. g]))];
}

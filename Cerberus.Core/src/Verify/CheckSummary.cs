namespace Cerberus.Core.Verify;

/// <summary>
/// How a worktree's checks stand: the latest result of each of its repo's checks, counted.
/// Stopped checks and checks that never ran count as neither passed nor failed.
/// </summary>
public sealed record CheckSummary(int Passed, int Failed, int Total, bool Running)
{
    public static CheckSummary From(IEnumerable<RepoCheck> checks, IEnumerable<CheckResult> results, bool running)
    {
        var ids = checks.Select(c => c.Id).ToHashSet();
        var latest = results.Where(r => ids.Contains(r.CheckId))
            .GroupBy(r => r.CheckId)
            .Select(g => g.MaxBy(r => r.StartedAt)!)
            .ToList();
        return new CheckSummary(
            latest.Count(r => r.Outcome == CheckOutcome.Passed),
            latest.Count(r => r.Outcome is CheckOutcome.Failed or CheckOutcome.CouldNotStart),
            ids.Count,
            running);
    }

    /// <summary>Short text for the worktree row, e.g. "Checks running", "1 of 3 checks failed" or "2 of 3 checks passed".</summary>
    public string Label => Running ? "Checks running"
        : Failed > 0 ? $"{Failed} of {Total} checks failed"
        : $"{Passed} of {Total} checks passed";
}

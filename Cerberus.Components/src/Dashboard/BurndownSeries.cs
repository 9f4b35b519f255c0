using Cerberus.Core.Dashboard;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// Shapes burndown data points into one point series with a stepped (step-after) look.
/// </summary>
public static class BurndownSeries
{
    /// <summary>
    /// Inserts a vertical drop before each change in <paramref name="points"/> — the value
    /// holds at the previous level until the moment of the change — and, when
    /// <paramref name="until"/> lies past the last point, adds a final holding point at
    /// <paramref name="until"/> so the step extends to the right edge (e.g. "now") instead
    /// of stopping at the last regeneration.
    /// </summary>
    public static IReadOnlyList<BurndownPoint> Stepped(
        IReadOnlyList<BurndownPoint> points, DateTime until)
    {
        // Empty input yields an empty series with no holding point at until.
        if (points.Count == 0) return [];

        // The first point starts the line as it is; a drop is only inserted between consecutive
        // points.
        var shaped = new List<BurndownPoint> { points[0] };

        for (int i = 1; i < points.Count; i++)
        {
            // Drop first (holding the previous level into the change), then arrive.
            shaped.Add(points[i] with { Remaining = points[i - 1].Remaining });
            // E.g. (t0,10),(t1,7) becomes (t0,10),(t1,10),(t1,7): the line stays flat at 10 until
            // t1, then drops vertically.
            shaped.Add(points[i]);
        }

        // An until at or before the last point adds nothing, so the series never extends
        // backwards.
        if (until > points[^1].At)
        {
            // Hold the last level out to the right edge.
            shaped.Add(points[^1] with { At = until });
        }

        return shaped;
    }
}

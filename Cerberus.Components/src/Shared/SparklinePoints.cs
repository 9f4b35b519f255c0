using System.Globalization;

namespace Cerberus.Components.Shared;

/// <summary>
/// Maps series values into SVG polyline points, normalized to a fixed canvas.
/// </summary>
public static class SparklinePoints
{
    /// <summary>
    /// Returns an empty string for fewer than two values — a single point has
    /// no line to draw.
    /// </summary>
    public static string For(
        IReadOnlyList<double> values,
        double width,
        double height,
        double? min = null,
        double? max = null)
    {
        if (values.Count < 2)
        {
            return string.Empty;
        }

        // Explicit bounds override the series range, so several sparklines can share one scale;
        // values outside them are clamped to the edge.
        var low = min ?? values.Min();
        var high = max ?? values.Max();
        var span = high - low;
        // Spreads points evenly across the width: 5 values at width 100 give x = 0, 25, 50, 75,
        // 100.
        var step = width / (values.Count - 1);

        return string.Join(' ', values.Select((value, index) =>
        {
            // A flat series (or min equal to max) has zero span, so it is drawn as a level line at
            // mid-height instead of dividing by zero.
            var normalized = span > 0 ? Math.Clamp((value - low) / span, 0, 1) : 0.5;
            // SVG y grows downward, so the value is flipped: normalized 1 maps to y = 0 at the
            // top.
            return $"{Number(index * step)},{Number(height - normalized * height)}";
        }));
    }

    /// <summary>
    /// Invariant culture keeps the decimal point a dot; a comma decimal would break the
    /// comma-separated point pairs.
    /// </summary>
    private static string Number(double value) => value.ToString("0.#", CultureInfo.InvariantCulture);
}

using MudBlazor;
using MudBlazor.Charts;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// Chart option factories for the dashboard — theme-derived via MudBlazor palette tokens.
/// </summary>
public static class DashboardChartOptions
{
    private const int MaxGridlines = 4;
    private const double BurndownFillOpacity = 0.15;
    private const int MaxTimeLabels = 5;

    // Friendly gridline steps: 1-2-5 multiples of a power of ten.
    private static readonly int[] TickMultiples = [1, 2, 5];

    /// <summary>
    /// Label spacing candidates for the burndown time axis, from minutes up to two weeks,
    /// ascending.
    /// </summary>
    private static readonly TimeSpan[] TimeLabelSpacings =
    [
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(10),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromDays(1),
        TimeSpan.FromDays(2),
        TimeSpan.FromDays(7),
        TimeSpan.FromDays(14),
    ];

    /// <summary>
    /// Completed-per-day bar chart: a single themed series, horizontal gridlines only, no
    /// legend.
    /// </summary>
    public static BarChartOptions CompletedPerDay(int max) => new()
    {
        ShowLegend = false,
        ChartPalette = ["var(--mud-palette-success)"],
        YAxisLines = true,
        XAxisLines = false,
        YAxisTicks = TickFor(max),
        BarWidthRatio = 0.5
    };

    /// <summary>
    /// Burndown time-series chart: a single themed series drawn as a translucent area,
    /// straight-line interpolation, no data markers, start-at-zero baseline, no vertical
    /// gridlines, and no legend.
    /// </summary>
    public static TimeSeriesChartOptions Burndown(int max, IChartSeries series, TimeSpan duration) => new()
    {
        ShowLegend = false,
        ChartPalette = ["var(--mud-palette-primary)"],
        YAxisLines = true,
        XAxisLines = false,
        YAxisTicks = TickFor(max),
        YAxisRequireZeroPoint = true,
        LineStrokeWidth = 2,
        ShowDataMarkers = false,
        InterpolationOption = InterpolationOption.Straight,
        TimeLabelFormat = duration < TimeSpan.FromDays(1) ? "h:mm" : "MMM d",
        TooltipTimeLabelFormat = duration < TimeSpan.FromDays(1) ? "h:mm tt" : "MMM d, h:mm tt",
        TimeLabelSpacing = TimeLabelSpacingFor(duration),
        SeriesDisplayOverrides = new Dictionary<IChartSeries, SeriesDisplayOverride>
        {
            [series] = new() { LineDisplayType = LineDisplayType.Area, FillOpacity = BurndownFillOpacity }
        }
    };

    /// <summary>
    /// The finest time-axis label spacing that fits <paramref name="duration"/> within
    /// <see cref="MaxTimeLabels"/> spacings; the coarsest candidate beyond that.
    /// </summary>
    public static TimeSpan TimeLabelSpacingFor(TimeSpan duration)
    {
        // Cast to nullable so that "no candidate fits" comes back as null instead of
        // TimeSpan.Zero. E.g. 3 hours: 30 min × 5 = 2.5 h is too short and 1 h × 5 = 5 h fits, so
        // the result is 1 hour.
        var spacing = TimeLabelSpacings.Cast<TimeSpan?>()
            .FirstOrDefault(spacing => duration <= spacing!.Value * MaxTimeLabels);

        // Durations over 70 days (14 days × 5) fall back to the coarsest spacing and get more than
        // five labels.
        return spacing ?? TimeLabelSpacings[^1];
    }

    /// <summary>
    /// Smallest friendly gridline step (1-2-5 style) that covers <paramref name="max"/>
    /// within <see cref="MaxGridlines"/> steps.
    /// </summary>
    public static int TickFor(int max)
    {
        var scale = 1;

        while (true)
        {
            foreach (var multiple in TickMultiples)
            {
                var step = multiple * scale;

                // Steps are tried in ascending order (1, 2, 5, 10, 20, 50, ...), so the first fit
                // is the smallest. E.g. max 37: 4, 8 and 20 are too small, and 10 × 4 = 40 covers
                // it, giving 10. A max of zero or less returns 1.
                if (max <= step * MaxGridlines)
                {
                    return step;
                }
            }

            // Move to the next power of ten only after all three multiples of the current scale
            // are too small.
            scale *= 10;
        }
    }
}

/*
 * Shows completed tasks per day as a bar chart over the supplied window, or a sentence saying none
 * were completed when every count is zero. OnParametersSet derives the total, the accessible label
 * and, for a non-zero total, the series, bar labels and options. BuildRenderTree only reads these
 * fields. LabelsFor is static and public, so bar labels can be computed without a component
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cerberus.Core.Dashboard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using MudBlazor.Charts;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// Completed tasks per day across the window, one bar per day.
/// Reads <see cref="DayCount"/> data.
/// </summary>
public class CompletedPerDayChart : ComponentBase
{
    /// <summary>
    /// Windows of 14 or fewer days get weekday initials. Windows of 15 or more get day-of-month
    /// numbers, which stay readable when bars are narrow.
    /// </summary>
    private const int MostDaysLabelledByWeekday = 14;
    private const string ChartHeight = "220px";

    private List<ChartSeries<double>> _series = new();
    private string[] _labels = Array.Empty<string>();
    private BarChartOptions _options = new();
    private string _label = string.Empty;
    private int _total;

    [Parameter, EditorRequired]
    public IReadOnlyList<DayCount> Days { get; set; } = Array.Empty<DayCount>();

    [Parameter, EditorRequired]
    public DateOnly Today { get; set; }

    /// <summary>
    /// Returns one label per entry, in input order, so labels line up with the series built from
    /// the same list.
    /// </summary>
    public static string[] LabelsFor(IReadOnlyList<DayCount> days, DateOnly today)
    {
        return days
            .Select(day =>
            {
                // Today's bar is always labelled "Today", whichever scheme the others use.
                if (day.Day == today)
                {
                    return "Today";
                }

                // For a 30-day window, the 7th becomes "7". For a 7-day window, a Monday becomes
                // "M", since DayOfWeek names are English.
                return days.Count > MostDaysLabelledByWeekday
                    ? day.Day.Day.ToString(CultureInfo.InvariantCulture)
                    : day.Day.DayOfWeek.ToString().Substring(0, 1);
            })
            .ToArray();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "completed-chart");
        builder.AddAttribute(2, "role", "img");
        builder.AddAttribute(3, "aria-label", _label);

        // A zero total replaces the chart with a sentence that names the window length.
        if (_total == 0)
        {
            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Typo", Typo.body2);
            builder.AddComponentParameter(6, "Color", Color.Secondary);
            builder.AddComponentParameter(7, "Class", "completed-chart-empty");
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, "No tasks completed in the last ");
                content.AddContent(1, Days.Count);
                content.AddContent(2, " days");
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudChart<double>>(9);
            builder.AddComponentParameter(10, "ChartType", ChartType.Bar);
            builder.AddComponentParameter(11, "ChartSeries", _series);
            builder.AddComponentParameter(12, "ChartLabels", _labels);
            builder.AddComponentParameter(13, "ChartOptions", (IChartOptions)_options);
            builder.AddComponentParameter(14, "Width", "100%");
            builder.AddComponentParameter(15, "Height", ChartHeight);
            builder.AddComponentParameter(16, "MatchBoundsToSize", true);
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The total must be computed before Describe, which branches on _total.
        _total = Days.Sum(day => day.Count);
        _label = Describe();
        if (_total == 0)
        {
            // Nothing to chart, so series, labels and options are not rebuilt.
            return;
        }

        _series =
        [
            new ChartSeries<double>
            {
                Name = "Completed",
                Data = Days.Select(day => (double)day.Count).ToArray(),
            },
        ];
        _labels = LabelsFor(Days, Today);
        // The options get the largest single-day count, which sets the bar scale.
        _options = DashboardChartOptions.CompletedPerDay(Days.Max(day => day.Count));
    }

    private string Describe()
    {
        if (_total == 0)
        {
            return $"No tasks completed in the last {Days.Count} days";
        }

        // _total is positive here, so Days is non-empty and MaxBy returns a real entry. On ties it
        // keeps the first day.
        var busiest = Days.MaxBy(day => day.Count);
        var completed = _total == 1 ? "1 task completed" : $"{_total} tasks completed";
        // The invariant culture gives English text, such as "Monday March 3", whatever the user's
        // locale.
        return $"{completed} in the last {Days.Count} days. Busiest day: "
            + $"{busiest.Day.ToString("dddd MMMM d", CultureInfo.InvariantCulture)}, with {busiest.Count}.";
    }
}

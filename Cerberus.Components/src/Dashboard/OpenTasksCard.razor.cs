/*
 * Renders a dashboard card that summarises open tasks from one OpenTasks value as a large total, a
 * proportional bar and one row per status. The bar and the rows both read the same four segments,
 * which are rebuilt from Tasks on every read, so they always match the current parameter. The bar
 * leaves out empty statuses, while the rows list all four. An aria-label spells out every count
 * because the bar itself carries no text.
 */
using Cerberus.Core.Dashboard;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Cerberus.Components.Dashboard;

public class OpenTasksCard : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DashboardCard>(0);
        __builder.AddComponentParameter(1, "Title", "Open tasks");
        __builder.AddAttribute(2, "ChildContent", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "open-tasks-total");
            __builder2.AddAttribute(5, "b-6h6ulkfo13");
            __builder2.OpenComponent<MudBlazor.MudText>(6);
            __builder2.AddComponentParameter(7, "Typo", MudBlazor.Typo.h4);
            // Tasks.Total is shown as given; it is not summed here from the segment counts.
            __builder2.AddAttribute(8, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(9, Tasks.Total); }));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\r\n        ");
            __builder2.OpenComponent<MudBlazor.MudText>(11);
            __builder2.AddComponentParameter(12, "Typo", MudBlazor.Typo.caption);
            __builder2.AddComponentParameter(13, "Color", MudBlazor.Color.Secondary);
            __builder2.AddAttribute(14, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(15, "not completed yet"); }));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(16, "\r\n    ");
            __builder2.OpenElement(17, "div");
            __builder2.AddAttribute(18, "class", "open-tasks-bar");
            // The img role together with BarLabel gives assistive technology a single text
            // description of the whole bar.
            __builder2.AddAttribute(19, "role", "img");
            __builder2.AddAttribute(20, "aria-label", BarLabel);
            __builder2.AddAttribute(21, "b-6h6ulkfo13");
            for (var i = 0; i < Segments.Count; i++)
            {
                var segment = Segments[i];
                // Zero or negative counts are skipped so they add no empty slice; only positive
                // counts share the bar's width.
                if (segment.Count <= 0)
                {
                    continue;
                }
                __builder2.OpenElement(22, "div");
                __builder2.AddAttribute(23, "class", $"open-tasks-segment {segment.Class}");
                // Each slice's flex-grow equals its count, so widths are proportional: counts 2,
                // 1, 0 and 3 give three slices taking 2/6, 1/6 and 3/6 of the bar.
                __builder2.AddAttribute(24, "style", $"flex-grow: {segment.Count}");
                __builder2.AddAttribute(25, "b-6h6ulkfo13");
                // The labels are fixed and distinct, so they serve as stable keys for matching
                // slices across renders.
                __builder2.SetKey(segment.Label);
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
            __builder2.AddMarkupContent(26, "\r\n    ");
            __builder2.OpenElement(27, "div");
            __builder2.AddAttribute(28, "class", "open-tasks-rows");
            __builder2.AddAttribute(29, "b-6h6ulkfo13");
            // Unlike the bar, every segment gets a row here, including those with a zero count.
            foreach (var segment in Segments)
            {
                __builder2.OpenElement(30, "div");
                __builder2.AddAttribute(31, "class", "open-tasks-row");
                __builder2.AddAttribute(32, "b-6h6ulkfo13");
                __builder2.SetKey(segment.Label);
                __builder2.OpenElement(33, "span");
                __builder2.AddAttribute(34, "class", $"open-tasks-swatch {segment.Class}");
                __builder2.AddAttribute(35, "b-6h6ulkfo13");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(36, "\r\n                ");
                __builder2.OpenComponent<MudBlazor.MudText>(37);
                __builder2.AddComponentParameter(38, "Typo", MudBlazor.Typo.body2);
                __builder2.AddComponentParameter(39, "Class", "open-tasks-label");
                __builder2.AddComponentParameter(40, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(41, segment.Label); }));
                __builder2.CloseComponent();
                // Only the Pending segment carries a note, so this caption appears on that row
                // alone.
                if (segment.Note is not null)
                {
                    __builder2.OpenComponent<MudBlazor.MudText>(42);
                    __builder2.AddComponentParameter(43, "Typo", MudBlazor.Typo.caption);
                    __builder2.AddComponentParameter(44, "Color", MudBlazor.Color.Secondary);
                    __builder2.AddComponentParameter(45, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(46, segment.Note); }));
                    __builder2.CloseComponent();
                }
                __builder2.OpenComponent<MudBlazor.MudText>(47);
                __builder2.AddComponentParameter(48, "Typo", MudBlazor.Typo.subtitle2);
                __builder2.AddComponentParameter(49, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(50, segment.Count); }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Because this is a getter, a new list is built on each read; BuildRenderTree reads it twice
    /// per render, and both reads see the same Tasks values. The order here sets the order of both
    /// the bar slices and the rows.
    /// </summary>
    private IReadOnlyList<Segment> Segments =>
    [
        new("In review", Tasks.InReview, "open-tasks-in-review"),
        new("In progress", Tasks.InProgress, "open-tasks-in-progress"),
        new("Blocked", Tasks.Blocked, "open-tasks-blocked"),
        new("Pending", Tasks.Pending, "open-tasks-pending", $"{Tasks.PendingReady} ready, {Tasks.PendingWaiting} waiting"),
    ];

    /// <summary>
    /// Lists all four counts, including zeros that the bar leaves out, so the label still reports
    /// statuses that have no slice.
    /// </summary>
    private string BarLabel =>
        $"Open tasks: {Tasks.InReview} in review, {Tasks.InProgress} in progress, {Tasks.Blocked} blocked, {Tasks.Pending} pending";

    /// <summary>
    /// Defaults to a value built from zeros, so the card can render with an empty bar before a real
    /// value is supplied.
    /// </summary>
    [Parameter, EditorRequired]
    public OpenTasks Tasks { get; set; } = new(0, 0, 0, 0, 0);

    /// <summary>
    /// Note is optional and defaults to null, which hides the extra caption on that row.
    /// </summary>
    private sealed record Segment(string Label, int Count, string Class, string? Note = null);
}

/*
 * Renders one session's burndown as a dashboard card with four parts: a title, a subtitle line, an
 * "Open" action that reports the session id through OnOpen, and a body showing the remaining
 * count, a caption and a time-series chart. OnParametersSet rebuilds the chart series and options
 * from Burndown before each render. The render fragments read those fields plus Burndown itself.
 * Chart timestamps are shown in local time.
 */
using Cerberus.Components.Sessions;
using Cerberus.Core.Dashboard;
using Cerberus.Core.Sessions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using MudBlazor.Charts;
using Mythetech.Framework.Components.Buttons;

namespace Cerberus.Components.Dashboard;

public class BurndownCard : ComponentBase
{
    /// <summary>
    /// Replaced as a whole on every OnParametersSet, so a render never mixes a new Burndown with an
    /// old series or options.
    /// </summary>
    private List<ChartSeries<double>> _series = new();
    private TimeSeriesChartOptions _options = new();

    /// <summary>
    /// Pixel height for the cell's chart.
    /// </summary>
    private const string ChartHeight = "160px";

    [Parameter, EditorRequired]
    public SessionBurndown Burndown { get; set; } = null!;

    /// <summary>
    /// Notification: the operator opened this cell's session.
    /// </summary>
    [Parameter]
    public EventCallback<Guid> OnOpen { get; set; }

    /// <summary>
    /// "Paused · " for a paused session, nothing otherwise, so the prefix
    /// never leaves a dangling separator.
    /// </summary>
    private string PausedPrefix => Burndown.Status == SessionStatus.Paused ? "Paused · " : string.Empty;

    private string ActiveText => SessionDuration.Format(Burndown.Active) + " active";

    /// <summary>
    /// With Total 12 and Blocked 3 this gives "of 12 tasks remaining, 3 blocked". With Blocked 0 or
    /// less, the blocked clause is dropped.
    /// </summary>
    private string Caption => Burndown.Blocked > 0
        ? $"of {Burndown.Total} tasks remaining, {Burndown.Blocked} blocked"
        : $"of {Burndown.Total} tasks remaining";

    /// <summary>
    /// The start figure is the first point's Remaining, falling back to Total when Points is empty,
    /// so the label still reads sensibly before any points exist.
    /// </summary>
    private string ChartLabel => $"Tasks remaining in {Burndown.Name}: "
        + $"{Burndown.Points.FirstOrDefault()?.Remaining ?? Burndown.Total} at the start, {Burndown.Remaining} now";

    /// <summary>
    /// The three fragments are passed as method groups, so each one reads the current Burndown when
    /// DashboardCard renders it.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DashboardCard>(0);
        builder.AddComponentParameter(1, "Title", Burndown.Name);
        builder.AddComponentParameter(2, "SubtitleContent", (RenderFragment)RenderSubtitle);
        builder.AddComponentParameter(3, "Actions", (RenderFragment)RenderActions);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderSubtitle(RenderTreeBuilder builder)
    {
        // Without a repo name the subtitle is plain text. The other branch uses its own sequence
        // numbers, so the two layouts stay distinct to the diff.
        if (string.IsNullOrEmpty(Burndown.RepoName))
        {
            builder.AddContent(0, PausedPrefix + ActiveText);
            return;
        }

        builder.AddContent(1, PausedPrefix);
        builder.OpenComponent<MudTooltip>(2);
        builder.AddComponentParameter(3, "Text", string.Join(", ", Burndown.RepoNames));
        // The tooltip only activates for two or more repos; with one repo the visible name already
        // says everything.
        builder.AddComponentParameter(4, "Disabled", Burndown.RepoNames.Count < 2);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(tooltip => tooltip.AddContent(0, Burndown.RepoName)));
        builder.CloseComponent();
        builder.AddContent(6, " · " + ActiveText);
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MtButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Text);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "Size", Size.Small);
        // The lambda reads Burndown.SessionId at click time, so it reports the session passed in
        // most recently, not the one seen at first render.
        builder.AddComponentParameter(4, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOpen.InvokeAsync(Burndown.SessionId)));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Open")));
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "burndown-figure");

        builder.OpenComponent<MudText>(2);
        builder.AddComponentParameter(3, "Typo", Typo.h4);
        builder.AddComponentParameter(4, "Class", "burndown-value");
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content => content.AddContent(0, Burndown.Remaining)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(6);
        builder.AddComponentParameter(7, "Typo", Typo.caption);
        builder.AddComponentParameter(8, "Color", Color.Secondary);
        builder.AddComponentParameter(9, "Class", "burndown-caption");
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, Caption)));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "burndown-chart");
        builder.AddAttribute(13, "role", "img");
        // The chart div has role img, so this label is the text summary that assistive technology
        // gets instead of the drawing.
        builder.AddAttribute(14, "aria-label", ChartLabel);

        builder.OpenComponent<MudChart<double>>(15);
        builder.AddComponentParameter(16, "ChartType", ChartType.Timeseries);
        builder.AddComponentParameter(17, "ChartSeries", _series);
        builder.AddComponentParameter(18, "ChartOptions", (IChartOptions)_options);
        builder.AddComponentParameter(19, "Width", "100%");
        builder.AddComponentParameter(20, "Height", ChartHeight);
        builder.AddComponentParameter(21, "MatchBoundsToSize", true);
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A live session's series runs to now; the extension is display-only.
        var now = DateTime.UtcNow;
        // now is taken once so the stepped series and the elapsed span passed to the options refer
        // to the same instant.
        var points = BurndownSeries.Stepped(Burndown.Points, now);

        var line = new ChartSeries<double>
        {
            Name = "Tasks remaining",
            Data = points.Select(point => new TimeValue<double>(point.At.ToLocalTime(), point.Remaining)).ToArray(),
        };

        // Uses the series peak rather than Total, so a count that rose mid-session (points 10, 14,
        // 9 give 14) stays inside the axis. Total is used only when there are no points.
        var total = points.Count == 0 ? Burndown.Total : points.Max(point => point.Remaining);
        _series = [line];
        // The elapsed time since StartedAt is measured against the same now used for the series.
        _options = DashboardChartOptions.Burndown(total, line, now - Burndown.StartedAt);
    }
}

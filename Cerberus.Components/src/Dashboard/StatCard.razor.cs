using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// A metric readout on the dashboard: a title, a leading icon, a prominent
/// value and an optional subtitle, optionally trended through a sparkline.
///
/// Passing <see cref="Trend"/> renders a <see cref="Shared.Sparkline"/>
/// beneath the value. Passing <see cref="NavigateTo"/> or
/// <see cref="OnClick"/> makes the whole card a clickable drill-down target.
///
/// <para>A card with no trend of its own passes nothing and renders without
/// the sparkline.</para>
/// </summary>
public partial class StatCard : ComponentBase
{
    /// <summary>
    /// Shown as the small caption above the value, and used as the sparkline's accessible label
    /// when TrendLabel is null.
    /// </summary>
    [Parameter]
    public string Title { get; set; } = "";

    [Parameter]
    public string Value { get; set; } = "0";

    [Parameter]
    public string? Subtitle { get; set; }

    [Parameter]
    public string Icon { get; set; } = "";

    [Parameter]
    public Color IconColor { get; set; } = Color.Primary;

    /// <summary>
    /// Recent values drawn as a trend beneath the figure; null omits the trend
    /// so existing cards keep their compact layout.
    /// </summary>
    [Parameter]
    public IReadOnlyList<double>? Trend { get; set; }

    /// <summary>
    /// The threshold band and caption for the trend, forwarded to the
    /// sparkline. Only meaningful with <see cref="Trend"/>.
    /// </summary>
    [Parameter]
    public string? TrendLabel { get; set; }

    /// <summary>
    /// Optional fixed bounds forwarded to the sparkline; null leaves the scale to the sparkline
    /// itself.
    /// </summary>
    [Parameter]
    public double? TrendMin { get; set; }

    [Parameter]
    public double? TrendMax { get; set; }

    /// <summary>
    /// Route-first drill-down target. Navigates through
    /// <see cref="NavigationManager"/>.
    /// </summary>
    [Parameter]
    public string? NavigateTo { get; set; }

    /// <summary>
    /// Explicit callback for callers that own the handling themselves and
    /// need more than a plain navigation - prefer <see cref="NavigateTo"/>
    /// when a route will do.
    /// </summary>
    [Parameter]
    public EventCallback OnClick { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    /// <summary>
    /// The clickable style is added whenever either drill-down is set, so the look always matches
    /// what HandleClick will do.
    /// </summary>
    private string CardClass =>
        !string.IsNullOrEmpty(NavigateTo) || OnClick.HasDelegate
            ? "stat-card rounded-md stat-card-clickable"
            : "stat-card rounded-md";

    /// <summary>
    /// OnClick wins over NavigateTo when both are set; with neither, a click does nothing.
    /// </summary>
    private async Task HandleClick()
    {
        if (OnClick.HasDelegate)
            await OnClick.InvokeAsync();
        else if (!string.IsNullOrEmpty(NavigateTo))
            NavigationManager.NavigateTo(NavigateTo);
    }
}

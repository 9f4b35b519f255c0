/*
 * Draws a flat MudPaper card wrapped in a host div, with a header row and a body row beneath it.
 * The header holds a titles block (the Title text plus an optional subtitle line), followed by the
 * Actions fragment. The body holds ChildContent. All output comes from BuildRenderTree reading the
 * five parameters on each render. The subtitle slot prefers SubtitleContent over the Subtitle
 * string and stays empty when neither is given.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// The dashboard's card surface: a header with title, optional subtitle and
/// actions, above the card body.
/// </summary>
public class DashboardCard : ComponentBase
{
    /// <summary>
    /// Builds the card as nested open/close pairs, and each Open must be matched by its Close in
    /// order. The integer passed with every call is the sequence number Blazor uses to match frames
    /// between renders, so each one must stay unique and fixed for its position in the tree.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "dashboard-card-host");
        // This valueless attribute is placed on every element the component opens itself, so style
        // rules that select on it reach only this card's own markup and not the content passed in.
        __builder.AddAttribute(2, "b-8h22amy6qt");
        __builder.OpenComponent<MudBlazor.MudPaper>(3);
        __builder.AddComponentParameter(4, "Class", "dashboard-card rounded-md");
        // Elevation 0 renders the paper with no shadow.
        __builder.AddComponentParameter(5, "Elevation", 0);
        // The whole header and body are passed to MudPaper as its child content, written through
        // the fragment's own builder, __builder3.
        __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
            __builder3.OpenElement(7, "div");
            __builder3.AddAttribute(8, "class", "dashboard-card-header");
            __builder3.AddAttribute(9, "b-8h22amy6qt");
            __builder3.OpenElement(10, "div");
            __builder3.AddAttribute(11, "class", "dashboard-card-titles");
            __builder3.AddAttribute(12, "b-8h22amy6qt");
            __builder3.OpenComponent<MudBlazor.MudText>(13);
            __builder3.AddComponentParameter(14, "Typo", MudBlazor.Typo.subtitle1);
            __builder3.AddComponentParameter(15, "Class", "text-truncate");
            __builder3.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                // Title defaults to an empty string, so leaving it unset renders an empty heading
                // line rather than throwing.
                __builder5.AddContent(17, this.Title);
            }));
            __builder3.CloseComponent();
            // The fragment takes precedence over the string. If both are given, for example
            // Subtitle "Last 7 days" together with a SubtitleContent fragment, only the fragment
            // is shown and the string is ignored.
            if (SubtitleContent is not null)
            {
                __builder3.OpenComponent<MudBlazor.MudText>(18);
                __builder3.AddComponentParameter(19, "Typo", MudBlazor.Typo.caption);
                __builder3.AddComponentParameter(20, "Color", MudBlazor.Color.Secondary);
                __builder3.AddComponentParameter(21, "Class", "text-truncate dashboard-card-subtitle");
                __builder3.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddContent(23, this.SubtitleContent);
                }));
                __builder3.CloseComponent();
            }
            else if (!string.IsNullOrEmpty(Subtitle))
            {
                __builder3.OpenComponent<MudBlazor.MudText>(24);
                __builder3.AddComponentParameter(25, "Typo", MudBlazor.Typo.caption);
                __builder3.AddComponentParameter(26, "Color", MudBlazor.Color.Secondary);
                __builder3.AddComponentParameter(27, "Class", "text-truncate dashboard-card-subtitle");
                __builder3.AddAttribute(28, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                    __builder5.AddContent(29, this.Subtitle);
                }));
                __builder3.CloseComponent();
            }
            // Closing the titles block here places Actions after it inside the header div, as a
            // sibling of the titles and not beneath them.
            __builder3.CloseElement();
            __builder3.AddMarkupContent(30, "\r\n            ");
            // When Actions is null this adds nothing, and the header contains only the titles
            // block.
            __builder3.AddContent(31, Actions);
            __builder3.CloseElement();
            __builder3.AddMarkupContent(32, "\r\n        ");
            __builder3.OpenElement(33, "div");
            __builder3.AddAttribute(34, "class", "dashboard-card-body");
            __builder3.AddAttribute(35, "b-8h22amy6qt");
            // The body div is always rendered, even when ChildContent is null and it stays empty.
            __builder3.AddContent(36, ChildContent);
            __builder3.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    /// <summary>
    /// The card heading. Required.
    /// </summary>
    [Microsoft.AspNetCore.Components.EditorRequired]
    [Parameter] public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Optional line under the title, rendered secondary-colored when given.
    /// </summary>
    [Parameter] public string? Subtitle { get; set; }

    /// <summary>
    /// Rich subtitle content, takes precedence over the string form.
    /// </summary>
    [Parameter] public RenderFragment? SubtitleContent { get; set; }

    /// <summary>
    /// Content the header renders after the title block.
    /// </summary>
    [Parameter] public RenderFragment? Actions { get; set; }

    /// <summary>
    /// Markup placed between the card's tags, rendered inside the body div under the header.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }
}

/*
 * Renders a dashboard card listing spend per session over a RangeDays window, one row per session
 * with its name, status, landed-versus-total tasks, a relative bar and a formatted cost.
 * BuildRenderTree reads the two parameters, Sessions and RangeDays, and shows an empty-state
 * message when Sessions has no items. Each bar's width comes from BarWidth, which scales that
 * session's CostUsd against Largest, the highest cost in the list, so the costliest session fills
 * its whole track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cerberus.Core.Dashboard;
using Microsoft.AspNetCore.Components;
using Mythetech.Agents.Components.Transcript;
using MudBlazor;

namespace Cerberus.Components.Dashboard;

public class SpendBySessionCard : ComponentBase
{
    /// <summary>
    /// The integer passed with each call is a sequence number that Blazor's diff uses to match
    /// frames across renders, so each one stays tied to its place in the code, even inside the loop
    /// where the same numbers repeat for every row.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        #pragma warning disable 1998
        __builder.OpenComponent<Cerberus.Components.Dashboard.DashboardCard>(0);
        __builder.AddComponentParameter(1, "Title", "Spend by session");
        __builder.AddComponentParameter(2, "Subtitle", $"Agents and review, last {RangeDays} days");
        __builder.AddAttribute(3, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            
             // An empty list shows a message instead of the row container, and because Sessions
             // defaults to an empty array this branch also runs when no list is supplied.
             if (Sessions.Count == 0)
            {

            __builder2.OpenComponent<MudBlazor.MudText>(4);
            __builder2.AddComponentParameter(5, "Typo", MudBlazor.Typo.body2);
            __builder2.AddComponentParameter(6, "Color", MudBlazor.Color.Secondary);
            __builder2.AddComponentParameter(7, "Class", "spend-empty");
            __builder2.AddComponentParameter(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(9, "No sessions started in the last ");
                __builder3.AddContent(10, 
                                        RangeDays
                );
                __builder3.AddContent(11, " days");
            }
            ));
            __builder2.CloseComponent();
            }
            else
            {

            __builder2.OpenElement(12, "div");
            __builder2.AddAttribute(13, "class", "spend-rows");
            
                 foreach (var session in Sessions)
                {

            __builder2.OpenElement(14, "div");
            __builder2.AddAttribute(15, "class", "spend-row");
            // Keying each row by SessionId keeps row elements matched to their sessions when the
            // list reorders or shrinks, and Blazor throws if two rows in one render share a
            // SessionId.
            __builder2.SetKey(
                                session.SessionId
            );
            __builder2.OpenElement(16, "div");
            __builder2.AddAttribute(17, "class", "spend-name");
            __builder2.OpenComponent<MudBlazor.MudText>(18);
            __builder2.AddComponentParameter(19, "Typo", MudBlazor.Typo.subtitle2);
            __builder2.AddComponentParameter(20, "Class", "text-truncate");
            __builder2.AddComponentParameter(21, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(22, 
                        session.Name
                );
            }
            ));
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudBlazor.MudText>(23);
            __builder2.AddComponentParameter(24, "Typo", MudBlazor.Typo.caption);
            __builder2.AddComponentParameter(25, "Color", MudBlazor.Color.Secondary);
            __builder2.AddComponentParameter(26, "Class", "text-truncate");
            __builder2.AddComponentParameter(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(28, 
                        session.Status
                );
                // The caption shows the status followed by the landed count and the total count,
                // separated by " · " and " of ".
                __builder3.AddMarkupContent(29, " · ");
                __builder3.AddContent(30, 
                                            session.TasksLanded
                );
                __builder3.AddContent(31, " of ");
                __builder3.AddContent(32, 
                                                                    session.TasksTotal
                );
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();

            __builder2.OpenElement(33, "div");
            __builder2.AddAttribute(34, "class", "spend-track");
            __builder2.OpenElement(35, "div");
            __builder2.AddAttribute(36, "class", "spend-bar");
            // The width is set inline on each row, so each bar's length follows that session's
            // share of the largest cost.
            __builder2.AddAttribute(37, "style", 
                                       BarWidth(session)
            );
            __builder2.CloseElement();
            __builder2.CloseElement();

            __builder2.OpenComponent<MudBlazor.MudText>(38);
            __builder2.AddComponentParameter(39, "Typo", MudBlazor.Typo.body2);
            __builder2.AddComponentParameter(40, "Class", "spend-cost");
            __builder2.AddComponentParameter(41, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // Formatting is left to AgentEntryView.FormatCost, so costs here look the same as
                // wherever that helper is used.
                __builder3.AddContent(42, 
                        AgentEntryView.FormatCost(session.CostUsd)
                );
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            
                }

            __builder2.CloseElement();
            }
        }
        ));
        __builder.CloseComponent();
        #pragma warning restore 1998
    }
    [Parameter, EditorRequired]
    public int RangeDays { get; set; }

    /// <summary>
    /// Largest rescans every session each time it is read, and BarWidth reads it twice per row. The
    /// empty check keeps Max from throwing on an empty sequence.
    /// </summary>
    private double Largest => Sessions.Count == 0 ? 0 : Sessions.Max(session => session.CostUsd);

    private string BarWidth(SessionSpend session)
    {
        // Example: costs of 2.0 and 0.5 give a Largest of 2.0, so the widths are 100% and 25%.
        // When Largest is zero or negative, every bar gets 0% rather than dividing by zero.
        var percent = Largest > 0 ? session.CostUsd / Largest * 100 : 0;
        // Invariant formatting keeps a dot as the decimal separator in the CSS whatever the
        // current culture is, and "0.##" rounds to two places and drops trailing zeros, so 33.3333
        // becomes "width: 33.33%".
        return FormattableString.Invariant($"width: {percent:0.##}%");
    }

    [Parameter, EditorRequired]
    public IReadOnlyList<SessionSpend> Sessions { get; set; } = Array.Empty<SessionSpend>();
}

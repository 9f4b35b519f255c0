/*
 * Renders a dashboard card that lists next steps, each with an icon, a title and detail line, and
 * an action button that reports the chosen step back to the parent through OnAct. The header shows
 * how many items need the user when NeedsYouCount is positive. An empty state replaces the list
 * when Steps has no items. Icon, color and button label for each step come from
 * NextStepPresentation.For, so this component only arranges them and forwards clicks.
 */
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Dashboard;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;

namespace Cerberus.Components.Dashboard;

public class NextStepsCard : ComponentBase
{
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<DashboardCard>(0);
        __builder.AddComponentParameter(1, "Title", "Next steps");
        __builder.AddAttribute(2, "Actions", (RenderFragment)(__builder2 =>
        {
            // The count caption appears only for a positive NeedsYouCount; zero or a negative
            // value leaves the Actions area empty.
            if (NeedsYouCount > 0)
            {
                __builder2.OpenComponent<MudBlazor.MudText>(3);
                __builder2.AddComponentParameter(4, "Typo", MudBlazor.Typo.caption);
                __builder2.AddComponentParameter(5, "Color", MudBlazor.Color.Secondary);
                __builder2.AddComponentParameter(6, "Class", "next-steps-count");
                __builder2.AddAttribute(7, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(8, NeedsYouText); }));
                __builder2.CloseComponent();
            }
        }));
        __builder.AddAttribute(9, "ChildContent", (RenderFragment)(__builder2 =>
        {
            // With no steps the empty state is rendered and the fragment returns before the list
            // container is opened, so no element is left open without its matching close.
            if (Steps.Count == 0)
            {
                __builder2.OpenComponent<CerberusEmptyState>(10);
                __builder2.AddComponentParameter(11, "Icon", CerberusIcons.Success);
                __builder2.AddComponentParameter(12, "Title", "Nothing needs you");
                __builder2.CloseComponent();
                return;
            }
            __builder2.OpenElement(13, "div");
            __builder2.AddAttribute(14, "class", "next-steps-list");
            __builder2.AddAttribute(15, "b-sos3bp1j2l");
            for (var i = 0; i < Steps.Count; i++)
            {
                // Each button's click lambda captures this loop-local copy of the step, not the
                // index; capturing i would leave it equal to Steps.Count once the loop ends, so a
                // later click would read past the end of the list.
                var step = Steps[i];
                var (icon, color, label) = NextStepPresentation.For(step);
                // Only the first step's button is filled and later ones use the text variant, so
                // the top item reads as the main action.
                var isPrimary = i == 0;
                __builder2.OpenElement(16, "div");
                __builder2.AddAttribute(17, "class", "next-step");
                __builder2.AddAttribute(18, "b-sos3bp1j2l");
                // Keying rows by Kind lets Blazor match rows across renders when steps are
                // reordered or removed; Blazor rejects duplicate keys among siblings, so each Kind
                // must appear at most once in Steps.
                __builder2.SetKey(step.Kind);
                __builder2.OpenComponent<MudBlazor.MudIcon>(19);
                __builder2.AddComponentParameter(20, "Icon", icon);
                __builder2.AddComponentParameter(21, "Color", color);
                __builder2.AddComponentParameter(22, "Size", global::MudBlazor.Size.Small);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(23, "\r\n                        ");
                __builder2.OpenElement(24, "div");
                __builder2.AddAttribute(25, "class", "next-step-text");
                __builder2.AddAttribute(26, "b-sos3bp1j2l");
                __builder2.OpenComponent<MudBlazor.MudText>(27);
                __builder2.AddComponentParameter(28, "Typo", MudBlazor.Typo.subtitle2);
                __builder2.AddComponentParameter(29, "Class", "text-truncate next-step-title");
                __builder2.AddComponentParameter(30, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(31, step.Title); }));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(32, "\r\n                            ");
                __builder2.OpenComponent<MudBlazor.MudText>(33);
                __builder2.AddComponentParameter(34, "Typo", MudBlazor.Typo.caption);
                __builder2.AddComponentParameter(35, "Color", MudBlazor.Color.Secondary);
                __builder2.AddComponentParameter(36, "Class", "text-truncate");
                __builder2.AddComponentParameter(37, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(38, step.Detail); }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(39, "\r\n                        ");
                __builder2.OpenComponent<Mythetech.Framework.Components.Buttons.MtButton>(40);
                __builder2.AddComponentParameter(41, "Variant", isPrimary ? MudBlazor.Variant.Filled : MudBlazor.Variant.Text);
                __builder2.AddComponentParameter(42, "Color", MudBlazor.Color.Primary);
                __builder2.AddComponentParameter(43, "Size", global::MudBlazor.Size.Small);
                // The click hands the clicked step to the parent through OnAct; the card itself
                // changes no state.
                __builder2.AddComponentParameter(44, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnAct.InvokeAsync(step)));
                __builder2.AddComponentParameter(45, "ChildContent", (RenderFragment)(__builder3 => { __builder3.AddContent(46, label); }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Defaults to an empty array, so a render without a supplied value shows the empty state
    /// instead of failing on null.
    /// </summary>
    [Parameter, EditorRequired]
    public IReadOnlyList<NextStep> Steps { get; set; } = Array.Empty<NextStep>();

    [Parameter]
    public int NeedsYouCount { get; set; }

    /// <summary>
    /// Runs when the user presses a step's action.
    /// </summary>
    [Parameter]
    public EventCallback<NextStep> OnAct { get; set; }

    /// <summary>
    /// Picks singular or plural wording: a count of 1 gives "1 needs you", and 3 gives "3 need
    /// you".
    /// </summary>
    private string NeedsYouText => NeedsYouCount == 1 ? "1 needs you" : $"{NeedsYouCount} need you";
}

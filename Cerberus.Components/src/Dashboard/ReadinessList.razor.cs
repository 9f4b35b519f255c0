/*
 * Renders a readiness checklist card from a GetStarted model: an optional agent-tool row, one row
 * per repository that lacks checks, and a review row that is always present. Each row has the same
 * shape: a status icon, a text block with a title and a caption, and sometimes a button. Buttons
 * forward clicks through three EventCallback parameters, and only the per-repository callback
 * carries a value. The component keeps no state of its own, so what it shows changes only when the
 * parent supplies a different Model.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Dashboard;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using MudBlazor;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// Card listing setup steps to finish before the first session. Each row gets a status icon, a
/// title, a caption and, where there is something to do, a button that only raises a callback to
/// the parent; this component changes nothing itself.
/// </summary>
public class ReadinessList : ComponentBase
{
    /// <summary>
    /// Runs on every render and rebuilds the whole tree, which Blazor then diffs against the
    /// previous one. Each integer passed to an Open or Add call is a sequence number that must stay
    /// the same constant for the same call site across renders. That is why the two agent-tool
    /// branches use separate ranges (7 to 23 and 24 to 47) instead of sharing numbers.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        #pragma warning disable 1998
        // All rows reach the page as the ChildContent fragment of DashboardCard, so the card
        // supplies the surrounding frame and title.
        __builder.OpenComponent<Cerberus.Components.Dashboard.DashboardCard>(0);
        __builder.AddComponentParameter(1, "Title", "Before the first session");
        // The fragment writes into its own builder, __builder2. It runs when DashboardCard renders
        // its content, and it reads Model at that moment.
        __builder.AddAttribute(2, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenElement(3, "div");
            // Single wrapper shared by all rows. It stays open through every row and is closed by
            // the last CloseElement inside the fragment.
            __builder2.AddAttribute(4, "class", "readiness-rows");

            // A null ClaudeReady leaves out the whole agent-tool row rather than showing either
            // state, so the parent can hold it back until the check has an answer.
            if (Model.ClaudeReady is { } claudeReady)
            {
                __builder2.OpenElement(5, "div");
                // Each row pairs the shared readiness-row class with a per-kind class:
                // readiness-claude, readiness-repo or readiness-review.
                __builder2.AddAttribute(6, "class", "readiness-row readiness-claude");

                // Only the not-ready branch renders a Configure button; once ready there is
                // nothing to act on.
                if (claudeReady)
                {
                    // Ready state uses the passed icon in Success colour. No button follows, so
                    // this row holds only the icon and the text block.
                    __builder2.OpenComponent<MudBlazor.MudIcon>(7);
                    __builder2.AddComponentParameter(8, "Icon", CerberusIcons.CheckPassed);
                    __builder2.AddComponentParameter(9, "Color", MudBlazor.Color.Success);
                    __builder2.AddComponentParameter(10, "Size", MudBlazor.Size.Small);
                    __builder2.CloseComponent();

                    // The text block groups the subtitle title and the secondary caption so they
                    // stack beside the icon.
                    __builder2.OpenElement(11, "div");
                    __builder2.AddAttribute(12, "class", "readiness-text");
                    __builder2.OpenComponent<MudBlazor.MudText>(13);
                    __builder2.AddComponentParameter(14, "Typo", MudBlazor.Typo.subtitle2);
                    __builder2.AddComponentParameter(15, "Class", "text-truncate");
                    __builder2.AddComponentParameter(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(17, "Claude Code is installed and logged in");
                    }
                    ));
                    __builder2.CloseComponent();

                    __builder2.OpenComponent<MudBlazor.MudText>(18);
                    __builder2.AddComponentParameter(19, "Typo", MudBlazor.Typo.caption);
                    __builder2.AddComponentParameter(20, "Color", MudBlazor.Color.Secondary);
                    __builder2.AddComponentParameter(21, "Class", "text-truncate");
                    __builder2.AddComponentParameter(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(23, "Agents and planning run on it");
                    }
                    ));
                    __builder2.CloseComponent();
                    // Closes the text block. In the ready branch the row ends here with nothing
                    // left to act on.
                    __builder2.CloseElement();
                }
                else
                {
                    // Not-ready state uses the warning icon and colour, so the problem stands out
                    // from the neutral rows below.
                    __builder2.OpenComponent<MudBlazor.MudIcon>(24);
                    __builder2.AddComponentParameter(25, "Icon", CerberusIcons.Warning);
                    __builder2.AddComponentParameter(26, "Color", MudBlazor.Color.Warning);
                    __builder2.AddComponentParameter(27, "Size", MudBlazor.Size.Small);
                    __builder2.CloseComponent();

                    __builder2.OpenElement(28, "div");
                    __builder2.AddAttribute(29, "class", "readiness-text");
                    __builder2.OpenComponent<MudBlazor.MudText>(30);
                    __builder2.AddComponentParameter(31, "Typo", MudBlazor.Typo.subtitle2);
                    __builder2.AddComponentParameter(32, "Class", "text-truncate");
                    __builder2.AddComponentParameter(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(34, "Claude Code is not ready");
                    }
                    ));
                    __builder2.CloseComponent();

                    __builder2.OpenComponent<MudBlazor.MudText>(35);
                    __builder2.AddComponentParameter(36, "Typo", MudBlazor.Typo.caption);
                    __builder2.AddComponentParameter(37, "Color", MudBlazor.Color.Secondary);
                    __builder2.AddComponentParameter(38, "Class", "text-truncate");
                    __builder2.AddComponentParameter(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(40, "Agents and planning cannot start until it is");
                    }
                    ));
                    __builder2.CloseComponent();
                    __builder2.CloseElement();

                    // The button is opened after the text block and inside the same row div, which
                    // makes it the row's last element.
                    __builder2.OpenComponent<MtButton>(41);
                    __builder2.AddComponentParameter(42, "Variant", MudBlazor.Variant.Outlined);
                    __builder2.AddComponentParameter(43, "Color", MudBlazor.Color.Primary);
                    __builder2.AddComponentParameter(44, "Size", MudBlazor.Size.Small);
                    // The handler drops the MouseEventArgs and invokes OnConfigureClaude with no
                    // value. If the parent bound nothing, InvokeAsync on a default EventCallback
                    // finishes without doing anything.
                    __builder2.AddComponentParameter(45, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnConfigureClaude.InvokeAsync()));
                    __builder2.AddComponentParameter(46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.AddContent(47, "Configure");
                    }
                    ));
                    __builder2.CloseComponent();
                }
                // Closes the agent-tool row opened before the ready check, so both branches share
                // one row element.
                __builder2.CloseElement();
            }
            
             // One row per repository without checks; an empty list renders no repository rows and
             // no placeholder text.
             foreach (var repo in Model.ReposWithoutChecks)
            {

            __builder2.OpenElement(48, "div");
            // Repository rows are written at the same level as the agent-tool row, all inside
            // readiness-rows.
            __builder2.AddAttribute(49, "class", "readiness-row readiness-repo");
            // Keying by repo.Id lets Blazor keep each row matched to its repository when the list
            // changes between renders. Ids must be unique within the list, since duplicate keys
            // make the render throw.
            __builder2.SetKey(
                          repo.Id
            );
            // Repository rows use the not-run icon in Secondary colour, the same neutral look the
            // review row has when reviews are off.
            __builder2.OpenComponent<MudBlazor.MudIcon>(50);
            __builder2.AddComponentParameter(51, "Icon", CerberusIcons.CheckNotRun);
            __builder2.AddComponentParameter(52, "Color", MudBlazor.Color.Secondary);
            __builder2.AddComponentParameter(53, "Size", MudBlazor.Size.Small);
            __builder2.CloseComponent();

            __builder2.OpenElement(54, "div");
            __builder2.AddAttribute(55, "class", "readiness-text");
            __builder2.OpenComponent<MudBlazor.MudText>(56);
            __builder2.AddComponentParameter(57, "Typo", MudBlazor.Typo.subtitle2);
            __builder2.AddComponentParameter(58, "Class", "text-truncate");
            __builder2.AddComponentParameter(59, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // The title is the repository name followed by a fixed suffix, so a repository
                // named api renders "api has no checks". AddContent inserts the name as encoded
                // text, not as markup.
                __builder3.AddContent(60, 
                        repo.Name
                );
                __builder3.AddContent(61, " has no checks");
            }
            ));
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudBlazor.MudText>(62);
            __builder2.AddComponentParameter(63, "Typo", MudBlazor.Typo.caption);
            __builder2.AddComponentParameter(64, "Color", MudBlazor.Color.Secondary);
            __builder2.AddComponentParameter(65, "Class", "text-truncate");
            __builder2.AddComponentParameter(66, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                // The caption is the same for every repository; only the title names the
                // repository.
                __builder3.AddContent(67, "Checks run before a finished task lands. Cerberus can suggest some from the repo.");
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();

            // Clicking passes the repository object itself rather than a position, so it names the
            // right repository even if the list order changes.
            __builder2.OpenComponent<MtButton>(68);
            __builder2.AddComponentParameter(69, "Variant", MudBlazor.Variant.Outlined);
            __builder2.AddComponentParameter(70, "Color", MudBlazor.Color.Primary);
            __builder2.AddComponentParameter(71, "Size", MudBlazor.Size.Small);
            // The lambda captures this iteration's repo, so each button reports its own repository
            // to OnSetUpChecks.
            __builder2.AddComponentParameter(72, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnSetUpChecks.InvokeAsync(repo)));
            __builder2.AddComponentParameter(73, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(74, "Set Up Checks");
            }
            ));
            __builder2.CloseComponent();
            // Closes this repository's row before the next iteration opens another one.
            __builder2.CloseElement();

            }

            // The review row always renders, whatever the other rows show; only its icon and
            // wording follow ReviewFinishedTasks.
            __builder2.OpenElement(75, "div");
            // The review row sits after all repository rows, so it is always the last row in the
            // card.
            __builder2.AddAttribute(76, "class", "readiness-row readiness-review");
            
             // Only the icon and the two text lines differ between the branches; the row element
             // and the Change button are shared.
             if (Model.ReviewFinishedTasks)
            {

            __builder2.OpenComponent<MudBlazor.MudIcon>(77);
            __builder2.AddComponentParameter(78, "Icon", CerberusIcons.CheckPassed);
            __builder2.AddComponentParameter(79, "Color", MudBlazor.Color.Success);
            __builder2.AddComponentParameter(80, "Size", MudBlazor.Size.Small);
            __builder2.CloseComponent();

            __builder2.OpenElement(81, "div");
            __builder2.AddAttribute(82, "class", "readiness-text");
            __builder2.OpenComponent<MudBlazor.MudText>(83);
            __builder2.AddComponentParameter(84, "Typo", MudBlazor.Typo.subtitle2);
            __builder2.AddComponentParameter(85, "Class", "text-truncate");
            __builder2.AddComponentParameter(86, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(87, "Finished tasks are reviewed before they land");
            }
            ));
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudBlazor.MudText>(88);
            __builder2.AddComponentParameter(89, "Typo", MudBlazor.Typo.caption);
            __builder2.AddComponentParameter(90, "Color", MudBlazor.Color.Secondary);
            __builder2.AddComponentParameter(91, "Class", "text-truncate");
            __builder2.AddComponentParameter(92, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(93, "The Review role reads each task after its checks pass");
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            }
            else
            {
            // Review-off state uses the same neutral not-run icon as the repository rows and has
            // no warning colour, so it reads as a choice rather than a fault.
            __builder2.OpenComponent<MudBlazor.MudIcon>(94);
            __builder2.AddComponentParameter(95, "Icon", CerberusIcons.CheckNotRun);
            __builder2.AddComponentParameter(96, "Color", MudBlazor.Color.Secondary);
            __builder2.AddComponentParameter(97, "Size", MudBlazor.Size.Small);
            __builder2.CloseComponent();

            __builder2.OpenElement(98, "div");
            __builder2.AddAttribute(99, "class", "readiness-text");
            __builder2.OpenComponent<MudBlazor.MudText>(100);
            __builder2.AddComponentParameter(101, "Typo", MudBlazor.Typo.subtitle2);
            __builder2.AddComponentParameter(102, "Class", "text-truncate");
            __builder2.AddComponentParameter(103, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(104, "Finished tasks land without a review");
            }
            ));
            __builder2.CloseComponent();

            __builder2.OpenComponent<MudBlazor.MudText>(105);
            __builder2.AddComponentParameter(106, "Typo", MudBlazor.Typo.caption);
            __builder2.AddComponentParameter(107, "Color", MudBlazor.Color.Secondary);
            __builder2.AddComponentParameter(108, "Class", "text-truncate");
            __builder2.AddComponentParameter(109, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(110, "Only their checks stand between an agent and the session branch");
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            }
            // The Change button sits outside the if/else so it appears in both states; it closes
            // the review row, and the next CloseElement closes readiness-rows.
            __builder2.OpenComponent<MtButton>(111);
            __builder2.AddComponentParameter(112, "Variant", MudBlazor.Variant.Text);
            __builder2.AddComponentParameter(113, "Color", MudBlazor.Color.Primary);
            __builder2.AddComponentParameter(114, "Size", MudBlazor.Size.Small);
            // As with Configure, the click arguments are dropped. OnChangeReview carries no value
            // and signals only that Change was pressed.
            __builder2.AddComponentParameter(115, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnChangeReview.InvokeAsync()));
            __builder2.AddComponentParameter(116, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.AddContent(117, "Change");
            }
            ));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }
        ));
        // Closes DashboardCard. Its only parameters are Title and the ChildContent fragment above.
        __builder.CloseComponent();
        #pragma warning restore 1998
    }
    /// <summary>
    /// Must be set by the parent; the null! default means a missing value fails on first render
    /// when Model is read.
    /// </summary>
    [Parameter, EditorRequired]
    public GetStarted Model { get; set; } = null!;
    /// <summary>
    /// Raised only by the Configure button, which is rendered only while ClaudeReady is false; it
    /// carries no argument.
    /// </summary>
    [Parameter]
    public EventCallback OnConfigureClaude { get; set; }

    /// <summary>
    /// Receives the repository whose Set Up Checks button was clicked.
    /// </summary>
    [Parameter]
    public EventCallback<WorkspaceProject> OnSetUpChecks { get; set; }

    /// <summary>
    /// Raised by the Change button in the review row, which is present whether or not reviews are
    /// on; it carries no argument.
    /// </summary>
    [Parameter]
    public EventCallback OnChangeReview { get; set; }
}

/*
 * Renders a four-step get-started guide inside a flat MudPaper. The steps are Plan, Tasks, Session
 * and Land, and each has the same layout: a label row with an overline caption and an icon, a
 * title, a description, and an action area. Only the Plan and Tasks steps have buttons; the
 * Session and Land action areas show fixed captions. The Plan step reads Model.DraftPlanId. When
 * an id is present, it shows the draft's title and a Resume Planning button that passes that id to
 * OnResumePlan. Otherwise it shows a Start a Plan button that raises OnStartPlan. Clicks are only
 * reported to the parent through the three callbacks; the strip changes no data itself.
 */
using Cerberus.Core.Dashboard;
using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using MudBlazor;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// The first-successful-action guide. Four steps that follow the session
/// sequence — Plan → Tasks → Session → Land. The plan step starts a new plan
/// or resumes the current draft; the tasks step adds a task.
/// </summary>
public class GetStartedStrip : ComponentBase
{
    /// <summary>
    /// Writes the four steps in a fixed order. Each step is a get-started-step div containing a
    /// label div, a title, a description and a get-started-action div, so the open and close calls
    /// must stay balanced step by step. The integer on each call is the sequence number Blazor uses
    /// to match frames between renders, so keep every number unique and tied to its position.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "get-started-host");
        // This valueless attribute is repeated on every element the strip opens itself, so style
        // rules keyed to it apply only to this component's markup.
        __builder.AddAttribute(2, "b-5bmtj8wx5p");
        __builder.OpenComponent<MudBlazor.MudPaper>(3);
        __builder.AddComponentParameter(4, "Class", "get-started rounded-md");
        __builder.AddComponentParameter(5, "Elevation", 0);
        // All four steps are passed to MudPaper as one child-content fragment, written through
        // __builder3.
        __builder.AddAttribute(6, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
            __builder3.OpenElement(7, "div");
            __builder3.AddAttribute(8, "class", "get-started-step");
            __builder3.AddAttribute(9, "b-5bmtj8wx5p");
            __builder3.OpenElement(10, "div");
            __builder3.AddAttribute(11, "class", "get-started-label");
            __builder3.AddAttribute(12, "b-5bmtj8wx5p");
            __builder3.OpenComponent<MudBlazor.MudText>(13);
            __builder3.AddComponentParameter(14, "Typo", MudBlazor.Typo.overline);
            __builder3.AddComponentParameter(15, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(16, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                // AddMarkupContent inserts its string as raw markup, not encoded text. The step
                // labels are fixed literals, so nothing supplied by the user passes through this
                // path.
                __builder5.AddMarkupContent(17, "1 · Plan");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(18, "\r\n                ");
            __builder3.OpenComponent<MudBlazor.MudIcon>(19);
            // The Plan icon is the only step icon colored Primary; the icons of the other three
            // steps use Secondary.
            __builder3.AddComponentParameter(20, "Icon", Cerberus.Components.Theme.CerberusIcons.Plan);
            __builder3.AddComponentParameter(21, "Size", MudBlazor.Size.Small);
            __builder3.AddComponentParameter(22, "Color", MudBlazor.Color.Primary);
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(23, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(24);
            __builder3.AddComponentParameter(25, "Typo", MudBlazor.Typo.subtitle1);
            __builder3.AddComponentParameter(26, "Class", "get-started-title");
            __builder3.AddAttribute(27, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(28, "Write a plan");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(29, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(30);
            __builder3.AddComponentParameter(31, "Typo", MudBlazor.Typo.body2);
            __builder3.AddComponentParameter(32, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(33, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(34, "Describe what you want built. Claude works it out with you across your repos.");
            }));
            __builder3.CloseComponent();
            // Model is dereferenced here without a null check. Its default is null!, so rendering
            // the strip without a Model throws at this line.
            var draftPlanId = Model.DraftPlanId;

            // The draft title line appears only when a draft id exists. The title is written as
            // plain text, so a null or empty DraftPlanTitle produces an empty line.
            if (draftPlanId.HasValue)
            {
            __builder3.OpenComponent<MudBlazor.MudText>(35);
            __builder3.AddComponentParameter(36, "Typo", MudBlazor.Typo.subtitle2);
            __builder3.AddComponentParameter(37, "Class", "text-truncate get-started-draft");
            __builder3.AddAttribute(38, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(39, Model.DraftPlanTitle);
            }));
            __builder3.CloseComponent();
            }
            __builder3.OpenElement(40, "div");
            __builder3.AddAttribute(41, "class", "get-started-action");
            __builder3.AddAttribute(42, "b-5bmtj8wx5p");
            // The id is read again to choose which button to show. With a value, the button
            // resumes that draft; without one, it starts a new plan.
            draftPlanId = Model.DraftPlanId;

            if (draftPlanId.HasValue)
            {
            // The Guid is copied into a local so the click handler sends the id that was present
            // at render time. For example, a DraftPlanId holding some id G makes the button call
            // OnResumePlan with G.
            var draft = draftPlanId.GetValueOrDefault();
            __builder3.OpenComponent<Mythetech.Framework.Components.Buttons.MtButton>(43);
            __builder3.AddComponentParameter(44, "Class", "get-started-plan");
            __builder3.AddComponentParameter(45, "Variant", MudBlazor.Variant.Filled);
            __builder3.AddComponentParameter(46, "Color", MudBlazor.Color.Primary);
            __builder3.AddComponentParameter(47, "Size", MudBlazor.Size.Small);
            // The handler ignores the mouse event args and forwards only the draft id. Because the
            // callback is created with this component as its receiver, the strip re-renders after
            // the parent's handler finishes. If OnResumePlan was never assigned, the click does
            // nothing.
            __builder3.AddComponentParameter(48, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnResumePlan.InvokeAsync(draft)));
            __builder3.AddAttribute(49, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(50, "Resume Planning");
            }));
            __builder3.CloseComponent();
            }
            else
            {
            // With no draft, the button gets an Add start icon and the label Start a Plan. It
            // keeps the same get-started-plan class and filled style as the resume button.
            __builder3.OpenComponent<Mythetech.Framework.Components.Buttons.MtButton>(51);
            __builder3.AddComponentParameter(52, "Class", "get-started-plan");
            __builder3.AddComponentParameter(53, "Variant", MudBlazor.Variant.Filled);
            __builder3.AddComponentParameter(54, "Color", MudBlazor.Color.Primary);
            __builder3.AddComponentParameter(55, "Size", MudBlazor.Size.Small);
            __builder3.AddComponentParameter(56, "StartIcon", Cerberus.Components.Theme.CerberusIcons.Add);
            // OnStartPlan carries no arguments. The parent decides how to begin a new plan, and an
            // unassigned callback makes the click a no-op.
            __builder3.AddComponentParameter(57, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnStartPlan.InvokeAsync()));
            __builder3.AddAttribute(58, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(59, "Start a Plan");
            }));
            __builder3.CloseComponent();
            }
            // The first close ends the action div and the second ends the Plan step. Both must
            // come before the Tasks step opens so it becomes a sibling of the Plan step and not a
            // child.
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(60, "\r\n        ");
            // The Tasks step does not read Model, so it looks the same whether or not a draft
            // exists.
            __builder3.OpenElement(61, "div");
            __builder3.AddAttribute(62, "class", "get-started-step");
            __builder3.AddAttribute(63, "b-5bmtj8wx5p");
            __builder3.OpenElement(64, "div");
            __builder3.AddAttribute(65, "class", "get-started-label");
            __builder3.AddAttribute(66, "b-5bmtj8wx5p");
            __builder3.OpenComponent<MudBlazor.MudText>(67);
            __builder3.AddComponentParameter(68, "Typo", MudBlazor.Typo.overline);
            __builder3.AddComponentParameter(69, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(70, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddMarkupContent(71, "2 · Tasks");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(72, "\r\n                ");
            __builder3.OpenComponent<MudBlazor.MudIcon>(73);
            __builder3.AddComponentParameter(74, "Icon", Cerberus.Components.Theme.CerberusIcons.Task);
            __builder3.AddComponentParameter(75, "Size", MudBlazor.Size.Small);
            __builder3.AddComponentParameter(76, "Color", MudBlazor.Color.Secondary);
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(77, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(78);
            __builder3.AddComponentParameter(79, "Typo", MudBlazor.Typo.subtitle1);
            __builder3.AddComponentParameter(80, "Class", "get-started-title");
            __builder3.AddAttribute(81, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(82, "Turn it into tasks");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(83, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(84);
            __builder3.AddComponentParameter(85, "Typo", MudBlazor.Typo.body2);
            __builder3.AddComponentParameter(86, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(87, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(88, "Generate tasks from the finished plan, or add one yourself when the work is small.");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(89, "\r\n            ");
            __builder3.OpenElement(90, "div");
            __builder3.AddAttribute(91, "class", "get-started-action");
            __builder3.AddAttribute(92, "b-5bmtj8wx5p");
            // This button uses the Text variant, which makes it visually lighter than the filled
            // Plan button.
            __builder3.OpenComponent<Mythetech.Framework.Components.Buttons.MtButton>(93);
            __builder3.AddComponentParameter(94, "Class", "get-started-task");
            __builder3.AddComponentParameter(95, "Variant", MudBlazor.Variant.Text);
            __builder3.AddComponentParameter(96, "Color", MudBlazor.Color.Primary);
            __builder3.AddComponentParameter(97, "Size", MudBlazor.Size.Small);
            // Adding a task is handed to the parent through OnAddTask with no arguments. The strip
            // re-renders after the handler completes, and the click does nothing if the callback
            // is unassigned.
            __builder3.AddComponentParameter(98, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => OnAddTask.InvokeAsync()));
            __builder3.AddAttribute(99, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(100, "Add a Task");
            }));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(101, "\r\n        ");
            // The Session step has no button. Its action area shows only a caption.
            __builder3.OpenElement(102, "div");
            __builder3.AddAttribute(103, "class", "get-started-step");
            __builder3.AddAttribute(104, "b-5bmtj8wx5p");
            __builder3.OpenElement(105, "div");
            __builder3.AddAttribute(106, "class", "get-started-label");
            __builder3.AddAttribute(107, "b-5bmtj8wx5p");
            __builder3.OpenComponent<MudBlazor.MudText>(108);
            __builder3.AddComponentParameter(109, "Typo", MudBlazor.Typo.overline);
            __builder3.AddComponentParameter(110, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(111, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddMarkupContent(112, "3 · Session");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(113, "\r\n                ");
            __builder3.OpenComponent<MudBlazor.MudIcon>(114);
            __builder3.AddComponentParameter(115, "Icon", Cerberus.Components.Theme.CerberusIcons.Session);
            __builder3.AddComponentParameter(116, "Size", MudBlazor.Size.Small);
            __builder3.AddComponentParameter(117, "Color", MudBlazor.Color.Secondary);
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(118, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(119);
            __builder3.AddComponentParameter(120, "Typo", MudBlazor.Typo.subtitle1);
            __builder3.AddComponentParameter(121, "Class", "get-started-title");
            __builder3.AddAttribute(122, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(123, "Start a session");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(124, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(125);
            __builder3.AddComponentParameter(126, "Typo", MudBlazor.Typo.body2);
            __builder3.AddComponentParameter(127, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(128, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(129, "Group tasks and start. Each task gets an agent working in its own worktree.");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(130, "\r\n            ");
            __builder3.OpenElement(131, "div");
            __builder3.AddAttribute(132, "class", "get-started-action");
            __builder3.AddAttribute(133, "b-5bmtj8wx5p");
            __builder3.OpenComponent<MudBlazor.MudText>(134);
            __builder3.AddComponentParameter(135, "Typo", MudBlazor.Typo.caption);
            __builder3.AddComponentParameter(136, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(137, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                // This caption is fixed text and does not check whether any task exists, so it
                // always reads the same.
                __builder5.AddContent(138, "Available once there is a task");
            }));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(139, "\r\n        ");
            // The Land step mirrors the Session step: it has a label, an icon, a title, a
            // description and a caption-only action area.
            __builder3.OpenElement(140, "div");
            __builder3.AddAttribute(141, "class", "get-started-step");
            __builder3.AddAttribute(142, "b-5bmtj8wx5p");
            __builder3.OpenElement(143, "div");
            __builder3.AddAttribute(144, "class", "get-started-label");
            __builder3.AddAttribute(145, "b-5bmtj8wx5p");
            __builder3.OpenComponent<MudBlazor.MudText>(146);
            __builder3.AddComponentParameter(147, "Typo", MudBlazor.Typo.overline);
            __builder3.AddComponentParameter(148, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(149, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddMarkupContent(150, "4 · Land");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(151, "\r\n                ");
            __builder3.OpenComponent<MudBlazor.MudIcon>(152);
            __builder3.AddComponentParameter(153, "Icon", Cerberus.Components.Theme.CerberusIcons.Land);
            __builder3.AddComponentParameter(154, "Size", MudBlazor.Size.Small);
            __builder3.AddComponentParameter(155, "Color", MudBlazor.Color.Secondary);
            __builder3.CloseComponent();
            __builder3.CloseElement();
            __builder3.AddMarkupContent(156, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(157);
            __builder3.AddComponentParameter(158, "Typo", MudBlazor.Typo.subtitle1);
            __builder3.AddComponentParameter(159, "Class", "get-started-title");
            __builder3.AddAttribute(160, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(161, "Land the work");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(162, "\r\n            ");
            __builder3.OpenComponent<MudBlazor.MudText>(163);
            __builder3.AddComponentParameter(164, "Typo", MudBlazor.Typo.body2);
            __builder3.AddComponentParameter(165, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(166, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                __builder5.AddContent(167, "Push the session branch, open a pull request, or merge it locally.");
            }));
            __builder3.CloseComponent();
            __builder3.AddMarkupContent(168, "\r\n            ");
            __builder3.OpenElement(169, "div");
            __builder3.AddAttribute(170, "class", "get-started-action");
            __builder3.AddAttribute(171, "b-5bmtj8wx5p");
            __builder3.OpenComponent<MudBlazor.MudText>(172);
            __builder3.AddComponentParameter(173, "Typo", MudBlazor.Typo.caption);
            __builder3.AddComponentParameter(174, "Color", MudBlazor.Color.Secondary);
            __builder3.AddAttribute(175, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                // Like the Session caption, this text is unconditional. No session state is read
                // anywhere in the strip.
                __builder5.AddContent(176, "Available once a session completes");
            }));
            __builder3.CloseComponent();
            __builder3.CloseElement();
            // These two closes end the Land action div and then the Land step div, which leaves
            // the paper's child content balanced before MudPaper and the host div are closed.
            __builder3.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
    /// <summary>
    /// Model must be supplied because it is read on every render. EditorRequired only produces a
    /// design-time warning and does not stop a missing value at runtime.
    /// </summary>
    [Microsoft.AspNetCore.Components.EditorRequired]
    [Parameter] public GetStarted Model { get; set; } = null!;

    /// <summary>
    /// Raised with no argument by the Start a Plan button, which is shown only when
    /// Model.DraftPlanId has no value.
    /// </summary>
    [Parameter] public EventCallback OnStartPlan { get; set; }
    /// <summary>
    /// Receives the draft plan's id from the Resume Planning button, which is shown only when
    /// Model.DraftPlanId has a value.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnResumePlan { get; set; }
    /// <summary>
    /// Raised with no argument by the Add a Task button in the Tasks step. It is available whether
    /// or not a draft exists.
    /// </summary>
    [Parameter] public EventCallback OnAddTask { get; set; }
}

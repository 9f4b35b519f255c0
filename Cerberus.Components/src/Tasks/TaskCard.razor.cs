/*
 * Renders one task as a card: a clickable body with a title row, a row of badges, optional blocked
 * and waiting notes, and a sibling actions menu. All data comes from parameters: the task, an
 * optional session name and an optional list of what it waits on. The card never changes the task.
 * Clicking the body or a menu item only raises the matching callback with the task, or with just
 * its id for deletion, and leaves the action to the parent. Agent ownership, read from
 * TaskOwnership, drives the locked class, the lock icon, the agent badge colour and whether Stop
 * Agent is offered.
 */
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mythetech.Framework.Components.Badge;
using MudBlazor;

namespace Cerberus.Components.Tasks;

/// <summary>
/// Compact card representing a single <see cref="CerberusTask"/> in the board.
/// </summary>
public class TaskCard : ComponentBase
{
    /// <summary>
    /// Rendering reads Task members without null checks, so the parent must always supply it.
    /// </summary>
    [Parameter, EditorRequired] public CerberusTask Task { get; set; } = null!;
    [Parameter] public string? SessionName { get; set; }
    /// <summary>
    /// Shown after "Waiting on:" joined with commas. Null or an empty list hides the note.
    /// </summary>
    [Parameter] public IReadOnlyList<string>? WaitingOn { get; set; }

    [Parameter] public EventCallback<CerberusTask> OnOpen { get; set; }
    [Parameter] public EventCallback<CerberusTask> OnStopAgent { get; set; }
    [Parameter] public EventCallback<CerberusTask> OnAssignToSession { get; set; }
    /// <summary>
    /// Unlike the other callbacks, this one receives only the task's id.
    /// </summary>
    [Parameter] public EventCallback<Guid> OnDelete { get; set; }

    private const string ScopeId = "b-i8cssinhuq";
    /// <summary>
    /// Only this many tags get badges. Any more are summarised as a "+N" caption.
    /// </summary>
    private const int VisibleTagCount = 3;

    /// <summary>
    /// Evaluated again on each access, and read several times per render.
    /// </summary>
    private bool IsLocked => TaskOwnership.IsAgentOwned(Task);

    /// <summary>
    /// With no agent currently assigned but a name still recorded, the name is prefixed. For
    /// example, name "alpha" with a null AssignedAgentId shows "Last: alpha".
    /// </summary>
    private string AgentLabel(string agent) => Task.AssignedAgentId is null ? $"Last: {agent}" : agent;

    /// <summary>
    /// Any priority value outside the four listed gets the generic task icon.
    /// </summary>
    private string PriorityIcon => Task.Priority switch
    {
        TaskPriority.Low => CerberusIcons.PriorityLow,
        TaskPriority.Normal => CerberusIcons.PriorityNormal,
        TaskPriority.High => CerberusIcons.PriorityHigh,
        TaskPriority.Critical => CerberusIcons.PriorityCritical,
        _ => CerberusIcons.Task,
    };

    /// <summary>
    /// Low and unrecognised priorities both render in the default colour.
    /// </summary>
    private Color PriorityColor => Task.Priority switch
    {
        TaskPriority.Low => Color.Default,
        TaskPriority.Normal => Color.Info,
        TaskPriority.High => Color.Warning,
        TaskPriority.Critical => Color.Error,
        _ => Color.Default,
    };

    /// <summary>
    /// These wrappers adapt the callbacks to parameterless handlers for click events.
    /// </summary>
    private async Task OpenAsync() => await OnOpen.InvokeAsync(Task);
    private async Task StopAsync() => await OnStopAgent.InvokeAsync(Task);
    private async Task AssignAsync() => await OnAssignToSession.InvokeAsync(Task);
    private async Task DeleteAsync() => await OnDelete.InvokeAsync(Task.Id);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // When unlocked, concatenating null leaves the class as "task-card " with only the base
        // class.
        builder.AddAttribute(1, "class", "task-card " + (IsLocked ? "task-card-locked" : null));
        builder.AddAttribute(2, ScopeId);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "task-card-body");
        // The whole body opens the task. The actions menu sits outside this div, so its clicks do
        // not also trigger OpenAsync.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        builder.AddAttribute(6, ScopeId);

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "task-card-title-row");
        builder.AddAttribute(9, ScopeId);
        builder.OpenComponent<MudIcon>(10);
        builder.AddComponentParameter(11, "Icon", PriorityIcon);
        builder.AddComponentParameter(12, "Color", PriorityColor);
        builder.AddComponentParameter(13, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddMarkupContent(14, "\r\n            ");
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "task-card-title");
        builder.AddAttribute(17, ScopeId);
        builder.AddContent(18, Task.Title);
        builder.CloseElement();
        // The lock icon appears only while an agent owns the task.
        if (IsLocked)
        {
            builder.OpenComponent<MudIcon>(19);
            builder.AddComponentParameter(20, "Icon", CerberusIcons.Lock);
            builder.AddComponentParameter(21, "Size", Size.Small);
            builder.AddComponentParameter(22, "Color", Color.Default);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(23, "\r\n        ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "task-card-badges");
        builder.AddAttribute(26, ScopeId);
        // A null or empty project name skips the badge entirely.
        if (Task.TargetProjectName is { Length: > 0 } project)
        {
            builder.OpenComponent<MtBadge>(27);
            builder.AddComponentParameter(28, "Size", Size.Small);
            builder.AddComponentParameter(29, "Variant", Variant.Outlined);
            builder.AddComponentParameter(30, "Icon", CerberusIcons.Folder);
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(content => content.AddContent(32, project)));
            builder.CloseComponent();
        }
        if (SessionName is { Length: > 0 } session)
        {
            builder.OpenComponent<MtBadge>(33);
            builder.AddComponentParameter(34, "Size", Size.Small);
            builder.AddComponentParameter(35, "Variant", Variant.Outlined);
            builder.AddComponentParameter(36, "Color", Color.Secondary);
            builder.AddComponentParameter(37, "Icon", CerberusIcons.Sessions);
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(content => content.AddContent(39, session)));
            builder.CloseComponent();
        }
        // Shown whether or not an agent is currently assigned. AgentLabel marks the unassigned
        // case.
        if (Task.AssignedAgentName is { Length: > 0 } agent)
        {
            builder.OpenComponent<MtBadge>(40);
            builder.AddComponentParameter(41, "Size", Size.Small);
            builder.AddComponentParameter(42, "Variant", Variant.Outlined);
            // Highlighted only while the agent owns the task.
            builder.AddComponentParameter(43, "Color", IsLocked ? Color.Primary : Color.Default);
            builder.AddComponentParameter(44, "Icon", CerberusIcons.Agent);
            builder.AddAttribute(45, "ChildContent", (RenderFragment)(content => content.AddContent(46, AgentLabel(agent))));
            builder.CloseComponent();
        }
        // Takes the first three in the task's own tag order.
        foreach (var tag in Task.Tags.Take(VisibleTagCount))
        {
            builder.OpenComponent<MtBadge>(47);
            builder.AddComponentParameter(48, "Size", Size.Small);
            builder.AddComponentParameter(49, "Variant", Variant.Outlined);
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(content => content.AddContent(51, tag)));
            builder.CloseComponent();
        }
        // For example, five tags give three badges followed by "+2".
        if (Task.Tags.Count > VisibleTagCount)
        {
            builder.OpenComponent<MudText>(52);
            builder.AddComponentParameter(53, "Typo", Typo.caption);
            builder.AddAttribute(54, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(55, "+");
                content.AddContent(56, Task.Tags.Count - VisibleTagCount);
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // A reason recorded on a task that is not Blocked is never shown, and a Blocked task
        // without a reason shows no note.
        if (Task.Status == Cerberus.Core.Tasks.TaskStatus.Blocked && !string.IsNullOrEmpty(Task.BlockedReason))
        {
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "task-card-note task-card-blocked");
            builder.AddAttribute(59, ScopeId);
            builder.AddContent(60, Task.BlockedReason);
            builder.CloseElement();
        }
        // Placed after the blocked note, so both can appear together.
        if (WaitingOn is { Count: > 0 })
        {
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "class", "task-card-note task-card-waiting");
            builder.AddAttribute(63, ScopeId);
            builder.AddContent(64, "Waiting on: ");
            builder.AddContent(65, string.Join(", ", WaitingOn));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(66, "\r\n    ");

        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "task-card-actions");
        builder.AddAttribute(69, ScopeId);
        builder.OpenComponent<CerberusMenu>(70);
        builder.AddComponentParameter(71, "Icon", CerberusIcons.More);
        builder.AddComponentParameter(72, "Size", Size.Small);
        builder.AddAttribute(73, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MudMenuItem>(74);
            menu.AddComponentParameter(75, "Icon", CerberusIcons.Edit);
            menu.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
            menu.AddAttribute(77, "ChildContent", (RenderFragment)(content => content.AddContent(78, "Open")));
            menu.CloseComponent();

            menu.AddMarkupContent(79, "\r\n            ");

            menu.OpenComponent<MudMenuItem>(80);
            menu.AddComponentParameter(81, "Icon", CerberusIcons.Sessions);
            // Offered regardless of ownership. The parent decides what assignment means for a
            // locked task.
            menu.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AssignAsync));
            menu.AddAttribute(83, "ChildContent", (RenderFragment)(content => content.AddContent(84, "Assign to Session")));
            menu.CloseComponent();

            // Stop Agent is listed only when the task is agent owned.
            if (IsLocked)
            {
                menu.OpenComponent<MudMenuItem>(85);
                menu.AddComponentParameter(86, "Icon", CerberusIcons.Stop);
                menu.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StopAsync));
                menu.AddAttribute(88, "ChildContent", (RenderFragment)(content => content.AddContent(89, "Stop Agent")));
                menu.CloseComponent();
            }

            // Delete is always offered, including for locked tasks. Only the id is passed to the
            // parent.
            menu.OpenComponent<MudMenuItem>(90);
            menu.AddComponentParameter(91, "Icon", CerberusIcons.Delete);
            menu.AddComponentParameter(92, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteAsync));
            menu.AddAttribute(93, "ChildContent", (RenderFragment)(content => content.AddContent(94, "Delete")));
            menu.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }
}

/*
 * Renders one task as a clickable list row holding a priority icon, a column with the title and a
 * status caption, and an outlined status badge. Clicking the row passes the task itself up through
 * OnSelected, and IsSelected only adds a CSS class. The private switch helpers turn Priority and
 * Status into the icon, colours and caption text, and any enum value they do not list falls back
 * to a neutral default.
 */
using Cerberus.Core.Tasks;
using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Badge;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Components.Tasks;

public class TaskListItem : ComponentBase
{
    [Parameter, EditorRequired]
    public CerberusTask Task { get; set; } = null!;

    [Parameter]
    public bool IsSelected { get; set; }

    [Parameter]
    public EventCallback<CerberusTask> OnSelected { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudListItem<CerberusTask>>(0);
        builder.AddComponentParameter(1, "Value", Task);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSelectAsync));
        // Gives "task-list-item selected" when selected, or "task-list-item " with a trailing
        // space otherwise.
        builder.AddComponentParameter(3, "Class", "task-list-item " + (IsSelected ? "selected" : ""));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudStack>(5);
            item.AddComponentParameter(6, "Row", true);
            item.AddComponentParameter(7, "AlignItems", (AlignItems?)AlignItems.Center);
            item.AddComponentParameter(8, "Spacing", 2);
            item.AddAttribute(9, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenComponent<MudIcon>(10);
                row.AddComponentParameter(11, "Icon", GetPriorityIcon());
                row.AddComponentParameter(12, "Color", GetPriorityColor());
                row.AddComponentParameter(13, "Size", Size.Small);
                row.CloseComponent();

                row.OpenComponent<MudStack>(15);
                row.AddComponentParameter(16, "Spacing", 0);
                // In a flex row, min-width 0 lets this column shrink below its content width and
                // flex 1 makes it take the leftover space, so a long title is cut short instead of
                // pushing the badge out.
                row.AddComponentParameter(17, "Style", "min-width: 0; flex: 1;");
                row.AddAttribute(18, "ChildContent", (RenderFragment)(column =>
                {
                    column.OpenComponent<MudText>(19);
                    column.AddComponentParameter(20, "Typo", Typo.body2);
                    column.AddComponentParameter(21, "Class", "text-truncate");
                    // The 150px cap bounds the title's width whatever the room left in the row.
                    column.AddComponentParameter(22, "Style", "max-width: 150px;");
                    column.AddAttribute(23, "ChildContent", (RenderFragment)(text => text.AddContent(24, Task.Title)));
                    column.CloseComponent();

                    column.OpenComponent<MudText>(26);
                    column.AddComponentParameter(27, "Typo", Typo.caption);
                    column.AddComponentParameter(28, "Color", Color.Secondary);
                    column.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, GetStatusText())));
                    column.CloseComponent();
                }));
                row.CloseComponent();

                row.OpenComponent<MtBadge>(32);
                row.AddComponentParameter(33, "Size", Size.Small);
                row.AddComponentParameter(34, "Color", GetStatusColor());
                row.AddComponentParameter(35, "Variant", Variant.Outlined);
                row.AddComponentParameter(36, "Class", "status-chip");
                // The raw enum is passed as content and shown through its ToString, for example
                // "InProgress", while the caption above shows the friendlier text.
                row.AddAttribute(37, "ChildContent", (RenderFragment)(badge => badge.AddContent(38, Task.Status)));
                row.CloseComponent();
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Drops the mouse arguments and reports the task; with no handler bound, the callback does
    /// nothing.
    /// </summary>
    private async System.Threading.Tasks.Task OnSelectAsync()
    {
        await OnSelected.InvokeAsync(Task);
    }

    /// <summary>
    /// Any priority not listed here falls back to the generic task icon.
    /// </summary>
    private string GetPriorityIcon() => Task.Priority switch
    {
        TaskPriority.Low => CerberusIcons.PriorityLow,
        TaskPriority.Normal => CerberusIcons.PriorityNormal,
        TaskPriority.High => CerberusIcons.PriorityHigh,
        TaskPriority.Critical => CerberusIcons.PriorityCritical,
        _ => CerberusIcons.Task
    };

    private Color GetPriorityColor() => Task.Priority switch
    {
        TaskPriority.Low => Color.Default,
        TaskPriority.Normal => Color.Info,
        TaskPriority.High => Color.Warning,
        TaskPriority.Critical => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// Blocked shows as an error colour and Completed as success; unlisted statuses use the default
    /// colour.
    /// </summary>
    private Color GetStatusColor() => Task.Status switch
    {
        TaskStatus.Pending => Color.Default,
        TaskStatus.InProgress => Color.Primary,
        TaskStatus.InReview => Color.Info,
        TaskStatus.Completed => Color.Success,
        TaskStatus.Blocked => Color.Error,
        _ => Color.Default
    };

    /// <summary>
    /// For InProgress the caption shows the assigned agent's name when one is set, for example
    /// "Agent A", and "In Progress" only when it is null.
    /// </summary>
    private string GetStatusText() => Task.Status switch
    {
        TaskStatus.Pending => "Pending",
        TaskStatus.InProgress => Task.AssignedAgentName ?? "In Progress",
        TaskStatus.InReview => "In Review",
        TaskStatus.Completed => "Completed",
        TaskStatus.Blocked => "Blocked",
        _ => "Unknown"
    };
}

/*
 * Backs a task list view that filters the Tasks parameter by a set of chosen statuses, sorts it,
 * and tracks which tasks the user has checked. Clicks, creation, deletion and bulk assignment are
 * passed to the parent through event callbacks. Bulk assignment sends the checked tasks' ids and
 * then empties the selection. Static helpers map priority and status to icons and colors.
 */
using Cerberus.Core.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Cerberus.Components.Tasks;

/// <summary>
/// View for managing tasks in a list/grid.
/// </summary>
public partial class TasksListView : ComponentBase
{
    [Parameter]
    public IReadOnlyList<CerberusTask> Tasks { get; set; } = [];

    [Parameter]
    public EventCallback OnCreateTask { get; set; }

    [Parameter]
    public EventCallback<Guid> OnDeleteTask { get; set; }

    [Parameter]
    public EventCallback<CerberusTask> OnTaskSelected { get; set; }

    [Parameter]
    public EventCallback<IReadOnlyList<Guid>> OnAssignToSession { get; set; }

    /// <summary>
    /// Starts with every status except Completed, so finished tasks stay hidden until the filter
    /// changes.
    /// </summary>
    private IReadOnlyCollection<Core.Tasks.TaskStatus> _selectedStatuses = new HashSet<Core.Tasks.TaskStatus>
    {
        Core.Tasks.TaskStatus.Pending,
        Core.Tasks.TaskStatus.InProgress,
        Core.Tasks.TaskStatus.InReview,
        Core.Tasks.TaskStatus.Blocked
    };

    private HashSet<CerberusTask> _selectedTasks = [];

    /// <summary>
    /// Recomputed on each access: larger Priority values come first, and ties go to the earlier
    /// CreatedAt.
    /// </summary>
    private IEnumerable<CerberusTask> FilteredTasks =>
        Tasks.Where(t => _selectedStatuses.Contains(t.Status))
             .OrderByDescending(t => t.Priority)
             .ThenBy(t => t.CreatedAt);

    private async Task OnTaskClick(CerberusTask task)
    {
        await OnTaskSelected.InvokeAsync(task);
    }

    private void ClearSelection()
    {
        _selectedTasks.Clear();
    }

    private async Task AssignToSessionAsync()
    {
        // Nothing is sent when no task is checked.
        if (_selectedTasks.Count == 0)
            return;

        // ToList gives the parent its own list, so clearing the selection afterwards does not
        // empty it.
        var taskIds = _selectedTasks.Select(t => t.Id).ToList();
        await OnAssignToSession.InvokeAsync(taskIds);
        // Runs only after the parent's callback completes; if that callback throws, the selection
        // is kept.
        ClearSelection();
    }

    /// <summary>
    /// Priorities not listed fall back to the generic task icon.
    /// </summary>
    private static string GetPriorityIcon(TaskPriority priority) => priority switch
    {
        TaskPriority.Low => Theme.CerberusIcons.PriorityLow,
        TaskPriority.Normal => Theme.CerberusIcons.PriorityNormal,
        TaskPriority.High => Theme.CerberusIcons.PriorityHigh,
        TaskPriority.Critical => Theme.CerberusIcons.PriorityCritical,
        _ => Theme.CerberusIcons.Task
    };

    private static Color GetPriorityColor(TaskPriority priority) => priority switch
    {
        TaskPriority.Low => Color.Default,
        TaskPriority.Normal => Color.Info,
        TaskPriority.High => Color.Warning,
        TaskPriority.Critical => Color.Error,
        _ => Color.Default
    };

    private static Color GetStatusColor(Core.Tasks.TaskStatus status) => status switch
    {
        Core.Tasks.TaskStatus.Pending => Color.Default,
        Core.Tasks.TaskStatus.InProgress => Color.Primary,
        Core.Tasks.TaskStatus.InReview => Color.Info,
        Core.Tasks.TaskStatus.Completed => Color.Success,
        Core.Tasks.TaskStatus.Blocked => Color.Error,
        _ => Color.Default
    };

    private string? StatusNote(CerberusTask task)
    {
        // A blocked task with a non-empty reason shows that reason instead of any dependency note.
        if (task.Status == Core.Tasks.TaskStatus.Blocked && !string.IsNullOrEmpty(task.BlockedReason))
            return task.BlockedReason;

        // Checks against the full Tasks list rather than the filtered view; two results would read
        // "Waiting on: A, B".
        var waitingOn = TaskReadiness.WaitingOn(task, Tasks);
        if (waitingOn.Count > 0)
            return $"Waiting on: {string.Join(", ", waitingOn.Select(t => t.Title))}";

        return null;
    }
}

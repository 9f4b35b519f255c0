using System;
using System.Collections.Generic;
using System.Linq;
using Cerberus.Core.Sessions;
using Cerberus.Core.Settings;
using Cerberus.Core.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using TaskStatusModel = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Components.Tasks;

public partial class TasksBoardView : ComponentBase, IDisposable
{
    /// <summary>
    /// The full task list. The board derives its own filtered, ordered view of it in
    /// <see cref="OnParametersSet"/>.
    /// </summary>
    [Parameter]
    public IReadOnlyList<CerberusTask> Tasks { get; set; } = Array.Empty<CerberusTask>();

    [Parameter]
    public EventCallback OnCreateTask { get; set; }

    [Parameter]
    public EventCallback<Guid> OnDeleteTask { get; set; }

    /// <summary>Invoked when a card's "Open" action is chosen.</summary>
    [Parameter]
    public EventCallback<CerberusTask> OnTaskSelected { get; set; }

    /// <summary>Invoked when a card's "Assign to session" action is chosen, with the task's id.</summary>
    [Parameter]
    public EventCallback<IReadOnlyList<Guid>> OnAssignToSession { get; set; }

    [Inject] private ITaskService TaskService { get; set; } = null!;
    [Inject] private IMessageBus MessageBus { get; set; } = null!;
    [Inject] private ISessionManager SessionManager { get; set; } = null!;
    [Inject] private ISessionService SessionService { get; set; } = null!;
    [Inject] private ISettingsProvider SettingsProvider { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;

    /// <summary>Every status renders as a zone, in this order.</summary>
    private static readonly TaskStatusModel[] Columns =
    {
        TaskStatusModel.Pending,
        TaskStatusModel.InProgress,
        TaskStatusModel.InReview,
        TaskStatusModel.Blocked,
        TaskStatusModel.Completed,
    };

    /// <summary>Filtered, ordered tasks bound to the drop container.</summary>
    private List<CerberusTask> _items = new();
    private MudDropContainer<CerberusTask>? _container;

    /// <summary>Columns currently shown. Defaults to all five; the chips toggle them.</summary>
    private IReadOnlyCollection<TaskStatusModel> _visibleColumns = Columns.ToHashSet();

    /// <summary>Tasks that arrived while a drag was in flight, applied when the drag ends.</summary>
    private IReadOnlyList<CerberusTask>? _parked;

    /// <summary>True between <see cref="TransactionStarted"/> and <see cref="TransactionEnded"/>.</summary>
    private bool _dragInFlight;

    /// <summary>Set when the items changed, so the zones are refreshed after the next render.</summary>
    private bool _refreshZonesAfterRender;

    private string? _projectFilter;
    private Guid? _sessionFilter;

    /// <summary>The shown columns, in board order.</summary>
    private IEnumerable<TaskStatusModel> VisibleColumns => Columns.Where(_visibleColumns.Contains);

    /// <summary>Cards presently on screen, for the page header count.</summary>
    private int VisibleCardCount => _items.Count(t => _visibleColumns.Contains(t.Status));

    /// <summary>Distinct project names of the tasks, sorted.</summary>
    private IEnumerable<string> ProjectNames =>
        Tasks
            .Select(t => t.TargetProjectName)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name!)
            .Distinct()
            .OrderBy(name => name);

    /// <summary>Loaded sessions with at least one task, ordered by name.</summary>
    private IEnumerable<(Guid Id, string Name)> SessionOptions =>
        SessionManager.GetSessions()
            .Where(session => Tasks.Any(t => t.SessionId == session.Id))
            .Select(session => (session.Id, session.Name))
            .OrderBy(option => option.Name);

    /// <summary>
    /// A null filter matches every task. A task with no session never matches a set session filter.
    /// </summary>
    private bool Matches(CerberusTask task) =>
        (_projectFilter == null || task.TargetProjectName == _projectFilter) &&
        (_sessionFilter == null || task.SessionId == _sessionFilter);

    protected override void OnParametersSet()
    {
        // This runs on every parameter update, including during a drag, because the task list may
        // have dropped the last task of a selected repo or session.
        ResetFiltersWithNoOption();

        // A parameter update during a drag is parked instead of applied, because replacing _items
        // mid-drag would swap out the card being dragged. Only the latest list is kept; earlier
        // parked lists are overwritten.
        if (_dragInFlight)
        {
            // Hold the new list until the drag ends, so the dragged card keeps its identity.
            _parked = Tasks;
            return;
        }

        ApplyTasks(Tasks);
    }

    /// <summary>
    /// Subscribes to the container's drag transactions on the first render and refreshes the
    /// zones after the items changed.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // Subscription happens once, only on the first render when the container reference exists.
        // Dispose detaches the same handlers.
        if (firstRender && _container is not null)
        {
            _container.TransactionStarted += TransactionStarted;
            _container.TransactionEnded += TransactionEnded;
        }

        // The flag is cleared before Refresh so a render triggered by the refresh does not refresh
        // again.
        if (_refreshZonesAfterRender)
        {
            _refreshZonesAfterRender = false;
            _container?.Refresh();
        }
    }

    /// <summary>
    /// A project or session filter that no longer matches any option is dropped, rather than
    /// rendering an empty board.
    /// </summary>
    private void ResetFiltersWithNoOption()
    {
        if (_projectFilter is not null && !ProjectNames.Contains(_projectFilter))
        {
            _projectFilter = null;
        }

        // The match is against SessionOptions, so a session that is loaded but no longer has tasks
        // also clears the filter.
        if (_sessionFilter is Guid sessionId && SessionOptions.All(option => option.Id != sessionId))
        {
            _sessionFilter = null;
        }
    }

    private void ApplyTasks(IReadOnlyList<CerberusTask> tasks)
    {
        // Order is highest priority first, then oldest first within equal priority. For example,
        // priority 2 created Monday, priority 2 created Tuesday, then priority 1 created Sunday.
        // Status is not filtered here; columns select their cards by status, so hiding a column
        // does not change _items.
        _items = tasks
            .Where(Matches)
            .OrderByDescending(t => t.Priority)
            .ThenBy(t => t.CreatedAt)
            .ToList();
        // The drop zones are refreshed only after the render that carries the new items, so they
        // read the updated list.
        _refreshZonesAfterRender = true;
    }

    /// <summary>
    /// Only column visibility changes here. _items is not rebuilt, because the filtering by status
    /// happens at render.
    /// </summary>
    private void ColumnsChanged(IReadOnlyCollection<TaskStatusModel> columns)
    {
        _visibleColumns = columns;
    }

    private void ProjectFilterChanged(string? project)
    {
        _projectFilter = project;
        ApplyTasks(Tasks);
    }

    private void SessionFilterChanged(Guid? sessionId)
    {
        _sessionFilter = sessionId;
        ApplyTasks(Tasks);
    }

    /// <summary>Titles of the prerequisites a task is still waiting on.</summary>
    private IReadOnlyList<string> WaitingTitles(CerberusTask task) =>
        TaskReadiness.WaitingOn(task, Tasks)
            .Select(prerequisite => prerequisite.Title)
            .ToList();

    /// <summary>
    /// Name of the task's session, or <c>null</c> when the task has no session or the session
    /// is not loaded.
    /// </summary>
    private string? SessionNameFor(CerberusTask task)
    {
        // A task with no session shows no name.
        if (task.SessionId is not { } id)
        {
            return null;
        }

        // A session id that isn't among the loaded sessions also yields null.
        return SessionManager.GetSessions().FirstOrDefault(s => s.Id == id)?.Name;
    }

    /// <summary>Sets the visible columns directly, for tests.</summary>
    internal void SetVisibleColumnsForTest(IReadOnlyCollection<TaskStatusModel> columns)
    {
        // The columns are copied into a set so that later changes to the caller's collection do
        // not affect the board.
        _visibleColumns = columns.ToHashSet();
        StateHasChanged();
    }

    /// <summary>Sets the project filter directly, for tests.</summary>
    internal void SetProjectFilterForTest(string? project)
    {
        // Like the UI handlers, setting a filter rebuilds _items immediately. These test helpers
        // also call StateHasChanged, because they are invoked outside a UI event.
        _projectFilter = project;
        ApplyTasks(Tasks);
        StateHasChanged();
    }

    /// <summary>Sets the session filter directly, for tests.</summary>
    internal void SetSessionFilterForTest(Guid? sessionId)
    {
        _sessionFilter = sessionId;
        ApplyTasks(Tasks);
        StateHasChanged();
    }

    /// <summary>Invoked by <see cref="MudDropContainer{T}"/> when a drag begins.</summary>
    private void TransactionStarted(object? sender, MudDragAndDropItemTransaction<CerberusTask> transaction)
    {
        _dragInFlight = true;
    }

    private void TransactionEnded(object? sender, MudDragAndDropTransactionFinishedEventArgs<CerberusTask> args)
    {
        _dragInFlight = false;

        // No parameter update arrived during the drag, so _items is already current and nothing
        // needs re-applying.
        if (_parked is null)
        {
            return;
        }

        // _parked is cleared before ApplyTasks so a later drag starts with nothing pending.
        var parked = _parked;
        _parked = null;
        ApplyTasks(parked);
        // This runs from a container event, not from a Blazor parameter or UI callback, so the
        // component has to ask for its own re-render.
        StateHasChanged();
    }

    /// <summary>Container drop. Status changes go through the server; the zone reports the target.</summary>
    private async Task ItemDroppedAsync(MudItemDropInfo<CerberusTask> info)
    {
        // The zone identifier is the status enum name, which the markup sets with
        // column.ToString(). A drop onto a zone whose name does not parse is ignored.
        if (info.Item is not { } task ||
            !Enum.TryParse<TaskStatusModel>(info.DropzoneIdentifier, out var newStatus))
        {
            return;
        }

        // A drop back into the same column makes no server call.
        if (task.Status == newStatus)
        {
            return;
        }

        try
        {
            var updated = await TaskService.ChangeStatusAsync(task.Id, newStatus);

            // Replace the local card with the updated one.
            var index = _items.IndexOf(task);
            if (index >= 0)
            {
                _items[index] = updated;
            }
        }
        catch (Exception ex)
        {
            // On failure the card keeps its old status. The refresh below puts it back in its
            // original column.
            await MessageBus.PublishAsync(new AddNotification($"Could not move the task: {ex.Message}", Severity.Error));
        }

        // Resync the drop zones.
        _container?.Refresh();
    }

    /// <summary>
    /// Stops the agent working on a task, for the card's "Stop agent" action. Confirms first
    /// unless destructive actions are set to go unconfirmed.
    /// </summary>
    private async Task StopAgentAsync(CerberusTask task)
    {
        // A task with no assigned agent has nothing to stop, so no dialog is shown.
        if (task.AssignedAgentId is not { } agentId)
        {
            return;
        }

        var settings = SettingsProvider.GetSettings<GeneralSettings>();
        // Missing settings count as confirmation required.
        if (settings?.ConfirmDestructiveActions ?? true)
        {
            var confirmed = await DialogService.ShowMessageBoxAsync(
                "Stop Agent",
                $"Stop {task.AssignedAgentName ?? "the agent"} working on '{task.Title}'? The task moves to Blocked.",
                yesText: "Stop",
                cancelText: "Cancel");
            // A dismissed dialog returns null, which is treated the same as Cancel.
            if (confirmed != true)
            {
                return;
            }
        }

        try
        {
            // The agent id is passed as the session to stop. The status change to Blocked shown in
            // the dialog is not made here.
            await SessionService.StopSessionAsync(agentId);
        }
        catch (Exception ex)
        {
            await MessageBus.PublishAsync(new AddNotification($"Could not stop the agent: {ex.Message}", Severity.Error));
        }
    }

    /// <summary>Column header label.</summary>
    private static string ColumnTitle(TaskStatusModel status) => status switch
    {
        TaskStatusModel.Pending => "Pending",
        TaskStatusModel.InProgress => "In Progress",
        TaskStatusModel.InReview => "In Review",
        TaskStatusModel.Blocked => "Blocked",
        TaskStatusModel.Completed => "Completed",
        _ => status.ToString()
    };

    public void Dispose()
    {
        if (_container is not null)
        {
            _container.TransactionStarted -= TransactionStarted;
            _container.TransactionEnded -= TransactionEnded;
        }
    }
}

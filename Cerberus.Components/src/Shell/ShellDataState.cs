/*
 * Holds the shell's task list, a filtered list of important tasks and the plan list, and reloads
 * all three from the task and plan services when RefreshAsync is called or a task or plan event
 * arrives over the message bus. Each reload assigns new lists and then awaits every StateChanged
 * subscriber in turn. With no open workspace, the lists are emptied instead of loaded.
 */
using Cerberus.Core.Plans;
using Cerberus.Core.Plans.Events;
using Cerberus.Core.Tasks;
using Cerberus.Core.Tasks.Events;
using Cerberus.Core.Workspaces;
using Mythetech.Framework.Infrastructure.MessageBus;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Components.Shell;

public sealed class ShellDataState :
    IConsumer<TaskCreatedEvent>,
    IConsumer<TaskUpdatedEvent>,
    IConsumer<TaskDeletedEvent>,
    IConsumer<TaskFileChangedEvent>,
    IConsumer<PlanCreatedEvent>,
    IConsumer<PlanUpdatedEvent>,
    IConsumer<PlanDeletedEvent>,
    IConsumer<PlanFileChangedEvent>
{
    private readonly ITaskService _taskService;
    private readonly IPlanService _planService;
    private readonly IWorkspaceService _workspaceService;

    public IReadOnlyList<CerberusTask> Tasks { get; private set; } = Array.Empty<CerberusTask>();
    public IReadOnlyList<CerberusTask> ImportantTasks { get; private set; } = Array.Empty<CerberusTask>();
    public IReadOnlyList<CerberusPlan> Plans { get; private set; } = Array.Empty<CerberusPlan>();

    public ShellDataState(
        ITaskService taskService,
        IPlanService planService,
        IWorkspaceService workspaceService)
    {
        _taskService = taskService;
        _planService = planService;
        _workspaceService = workspaceService;
    }

    /// <summary>
    /// NotifyStateChangedAsync awaits the subscribers one after another, not concurrently.
    /// </summary>
    public event Func<Task>? StateChanged;

    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // The lists are cleared before notifying, so subscribers stop showing data from a closed
        // workspace.
        if (!_workspaceService.HasOpenWorkspace)
        {
            Tasks = Array.Empty<CerberusTask>();
            ImportantTasks = Array.Empty<CerberusTask>();
            Plans = Array.Empty<CerberusPlan>();
            await NotifyStateChangedAsync();
            return;
        }

        Tasks = await LoadTasksAsync(ct);
        // This is built from the freshly loaded Tasks, so it must come after that assignment. It
        // keeps tasks at High priority or above plus any in-progress task, ordered from highest
        // priority down and oldest first within a priority, so an in-progress task below High
        // comes after every High one.
        ImportantTasks = Tasks
            .Where(t => t.Priority >= TaskPriority.High || t.Status == TaskStatus.InProgress)
            .OrderByDescending(t => t.Priority)
            .ThenBy(t => t.CreatedAt)
            .ToList();
        Plans = await LoadPlansAsync(ct);
        await NotifyStateChangedAsync();
    }

    private async Task<IReadOnlyList<CerberusTask>> LoadTasksAsync(CancellationToken ct)
    {
        // Any exception gives an empty list, so the refresh still finishes and subscribers are
        // still notified.
        try
        {
            return await _taskService.LoadTasksAsync(ct);
        }
        catch (Exception)
        {
            return Array.Empty<CerberusTask>();
        }
    }

    private async Task<IReadOnlyList<CerberusPlan>> LoadPlansAsync(CancellationToken ct)
    {
        try
        {
            return await _planService.LoadPlansAsync(ct);
        }
        catch (Exception)
        {
            return Array.Empty<CerberusPlan>();
        }
    }

    private async Task NotifyStateChangedAsync()
    {
        if (StateChanged is null) return;

        // Invoking the delegate directly would return only the last handler's task. A handler that
        // throws stops the remaining handlers.
        foreach (var handler in StateChanged.GetInvocationList().Cast<Func<Task>>())
        {
            await handler();
        }
    }

    /// <summary>
    /// Each of these handlers ignores the event's payload and runs a full reload with no
    /// cancellation token.
    /// </summary>
    Task IConsumer<TaskCreatedEvent>.Consume(TaskCreatedEvent message) =>
        RefreshAsync();

    Task IConsumer<TaskUpdatedEvent>.Consume(TaskUpdatedEvent message) =>
        RefreshAsync();

    Task IConsumer<TaskDeletedEvent>.Consume(TaskDeletedEvent message) =>
        RefreshAsync();

    Task IConsumer<TaskFileChangedEvent>.Consume(TaskFileChangedEvent message) =>
        RefreshAsync();

    Task IConsumer<PlanCreatedEvent>.Consume(PlanCreatedEvent message) =>
        RefreshAsync();

    Task IConsumer<PlanUpdatedEvent>.Consume(PlanUpdatedEvent message) =>
        RefreshAsync();

    Task IConsumer<PlanDeletedEvent>.Consume(PlanDeletedEvent message) =>
        RefreshAsync();

    Task IConsumer<PlanFileChangedEvent>.Consume(PlanFileChangedEvent message) =>
        RefreshAsync();
}

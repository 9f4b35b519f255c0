/*
 * Blazor page at /tasks that shows the task list as a list or a board, and switches to an editor
 * for creating or editing one task. The editor pairs a Claude terminal planning session with an
 * editor for the task's plan file. The _viewMode field selects which branch BuildRenderTree draws,
 * and StartCreateTask, EditTask and BackToList move between modes while resetting the editor
 * fields they share. To create a task, StartCreateTask opens the form and StartPlanningSession
 * creates the task through TaskService, points the editor at its file, saves a preprompt and
 * launches the terminal in the chosen repo folder. The list is reloaded from TaskService on start,
 * on return to the list, after a confirmed assignment dialog, and for each created, updated or
 * deleted task event consumed from the message bus.
 */
using Cerberus.Components.Tasks;
using Cerberus.Components.Terminals;
using Cerberus.Components.Workspaces;
using Cerberus.Core.Agents;
using Cerberus.Core.Storage;
using Cerberus.Core.Tasks;
using Cerberus.Core.Tasks.Events;
using Cerberus.Core.Workspaces;
using Cerberus.Components.Theme;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.MessageBus;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Cerberus.Components.Pages;

[Route("/tasks")]
public class Tasks : ComponentConsumer<TaskCreatedEvent, TaskUpdatedEvent, TaskDeletedEvent>, IAsyncDisposable
{
    /// <summary>
    /// CSS isolation scope attribute. It is added as a bare attribute to every element this
    /// component emits, including the span in RenderPriorityItem, so that scoped style rules match
    /// the hand-built markup.
    /// </summary>
    private const string CssScope = "b-y5lrfcfuhr";

    /// <summary>
    /// Replaced as a whole by RefreshTasksAsync rather than edited in place, and handed to child
    /// views as a read-only list.
    /// </summary>
    private List<CerberusTask> _tasks = new();
    /// <summary>
    /// Selects the branch of BuildRenderTree. In List mode, ViewState.Kind then decides between the
    /// board view and the list view.
    /// </summary>
    private TasksViewMode _viewMode = TasksViewMode.List;
    /// <summary>
    /// Filled by the reference capture in the first split panel, so it stays null until the editor
    /// branch has rendered. StartPlanningSession and BackToList check it for null before use.
    /// </summary>
    private ClaudeTerminal? _terminal;
    /// <summary>
    /// Filled by the reference capture in the second split panel. FinalizePlanAsync and
    /// StartPlanningSession skip the editor calls while it is null.
    /// </summary>
    private Cerberus.Components.Tasks.TaskPlanEditor? _editor;

    /// <summary>
    /// Target project chosen in RepoSelect. Guid.Empty means none is chosen, which makes
    /// StartPlanningSession return early and usually leaves ChosenRepo null.
    /// </summary>
    private Guid _projectId;
    private string _newTaskTitle = string.Empty;
    private TaskPriority _selectedPriority = TaskPriority.Normal;

    /// <summary>
    /// Stays null in create mode until the task exists, so the plan editor has no file to show
    /// before then.
    /// </summary>
    private string? _planFilePath;
    /// <summary>
    /// Set to a provisional new Guid by StartCreateTask before any task exists, so TerminalKey is
    /// already non-null. StartPlanningSession replaces it with the created task's id.
    /// </summary>
    private Guid? _currentTaskId;
    /// <summary>
    /// Gates the dependency, model and history section. It is set in edit mode, and in create mode
    /// only after the task has been created.
    /// </summary>
    private CerberusTask? _currentTask;
    /// <summary>
    /// Switches the header from the new-task form to the Save button, and tells BackToList whether
    /// a terminal session must be stopped.
    /// </summary>
    private bool _planningStarted;

    [Inject] private ITaskService TaskService { get; set; } = null!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = null!;
    [Inject] private StoragePaths StoragePaths { get; set; } = null!;
    [Inject] private Cerberus.Core.Terminals.IPlanningPreprompts Preprompts { get; set; } = null!;
    [Inject] private IClaudeCliState ClaudeCli { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private Cerberus.Components.Tasks.TasksViewState ViewState { get; set; } = null!;
    [Inject] private Microsoft.AspNetCore.Components.NavigationManager NavigationManager { get; set; } = null!;
    /// <summary>
    /// Read from the ?create= query string and acted on in OnParametersSet.
    /// </summary>
    [SupplyParameterFromQuery(Name = "create")] public bool Create { get; set; }

    /// <summary>
    /// Sequence numbers are fixed per call site so the renderer's diff matches elements between
    /// renders. Nested fragments restart their numbering at 0 because each fragment is its own
    /// sequence space.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tasks-page cerberus-page");
        builder.AddAttribute(2, CssScope);

        // The list and board branches pass identical callbacks, so task actions behave the same in
        // both layouts.
        if (_viewMode == TasksViewMode.List)
        {
            if (ViewState.Kind == TasksViewKind.Board)
            {
                builder.OpenComponent<TasksBoardView>(3);
                builder.AddComponentParameter(4, "Tasks", (IReadOnlyList<CerberusTask>)_tasks);
                builder.AddComponentParameter(5, "OnCreateTask", EventCallback.Factory.Create(this, StartCreateTask));
                builder.AddComponentParameter(6, "OnDeleteTask", EventCallback.Factory.Create<Guid>(this, DeleteTask));
                // Selecting a task opens it straight in edit mode through ViewTask.
                builder.AddComponentParameter(7, "OnTaskSelected", EventCallback.Factory.Create<CerberusTask>(this, ViewTask));
                builder.AddComponentParameter(8, "OnAssignToSession", EventCallback.Factory.Create<IReadOnlyList<Guid>>(this, OpenAssignToSessionDialogAsync));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<TasksListView>(9);
                builder.AddComponentParameter(10, "Tasks", (IReadOnlyList<CerberusTask>)_tasks);
                builder.AddComponentParameter(11, "OnCreateTask", EventCallback.Factory.Create(this, StartCreateTask));
                builder.AddComponentParameter(12, "OnDeleteTask", EventCallback.Factory.Create<Guid>(this, DeleteTask));
                builder.AddComponentParameter(13, "OnTaskSelected", EventCallback.Factory.Create<CerberusTask>(this, ViewTask));
                builder.AddComponentParameter(14, "OnAssignToSession", EventCallback.Factory.Create<IReadOnlyList<Guid>>(this, OpenAssignToSessionDialogAsync));
                builder.CloseComponent();
            }
        }
        else if (_viewMode is TasksViewMode.Create or TasksViewMode.Edit)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "task-editor");
            builder.AddAttribute(17, CssScope);

            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "editor-header py-2");
            builder.AddAttribute(20, CssScope);
            builder.OpenComponent<MudStack>(21);
            builder.AddComponentParameter(22, "Row", true);
            builder.AddComponentParameter(23, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(24, "Spacing", 2);
            builder.AddComponentParameter(25, "ChildContent", (RenderFragment)RenderEditorHeader);
            builder.CloseComponent();
            builder.CloseElement();

            // In create mode this section appears only after StartPlanningSession has created the
            // task, because the pickers and history need a real task.
            if (_currentTask is not null)
            {
                builder.OpenElement(26, "div");
                builder.AddAttribute(27, "class", "task-meta");
                builder.AddAttribute(28, CssScope);

                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "class", "task-meta-dependencies");
                builder.AddAttribute(31, CssScope);
                builder.OpenComponent<TaskDependencyPicker>(32);
                builder.AddComponentParameter(33, "Task", _currentTask);
                builder.AddComponentParameter(34, "Tasks", (IReadOnlyList<CerberusTask>)_tasks);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(35, "div");
                builder.AddAttribute(36, "class", "task-meta-model");
                builder.AddAttribute(37, CssScope);
                builder.OpenComponent<TaskModelPicker>(38);
                builder.AddComponentParameter(39, "Task", _currentTask);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(40, "div");
                builder.AddAttribute(41, "class", "task-meta-history");
                builder.AddAttribute(42, CssScope);
                builder.OpenComponent<TaskHistoryList>(43);
                builder.AddComponentParameter(44, "TaskId", _currentTask.Id);
                builder.CloseComponent();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", "editor-body");
            builder.AddAttribute(47, CssScope);
            builder.OpenComponent<MudSplitPanel>(48);
            builder.AddComponentParameter(49, "MinPanelSize", 300);
            builder.AddComponentParameter(50, "PanelGap", 6);
            builder.AddComponentParameter(51, "Style", "height: 100%;");
            builder.AddComponentParameter(52, "FirstPanel", (RenderFragment)(panel =>
            {
                panel.OpenComponent<ClaudeTerminal>(0);
                // The key comes from _currentTaskId through TerminalKeys.Task. It is null when no
                // task id is set.
                panel.AddComponentParameter(1, "Key", TerminalKey);
                panel.AddComponentParameter(2, "Title", "Claude Planning Session");
                panel.AddComponentParameter(3, "OnSessionStarted", EventCallback.Factory.Create(this, OnPlanningStarted));
                panel.AddComponentParameter(4, "OnSessionEnded", EventCallback.Factory.Create(this, OnPlanningEnded));
                // Keeps the terminal instance so StartPlanningSession can start it and BackToList
                // can stop it.
                panel.AddComponentReferenceCapture(5, value => _terminal = (ClaudeTerminal)value);
                panel.CloseComponent();
            }));
            builder.AddComponentParameter(53, "SecondPanel", (RenderFragment)(panel =>
            {
                panel.OpenComponent<Cerberus.Components.Tasks.TaskPlanEditor>(0);
                // Null in create mode until the task exists. StartPlanningSession then sets it and
                // asks the editor to reload from disk.
                panel.AddComponentParameter(1, "FilePath", _planFilePath);
                panel.AddComponentParameter(2, "TaskId", _currentTaskId);
                panel.AddComponentParameter(3, "OnSaved", EventCallback.Factory.Create(this, OnPlanSaved));
                panel.AddComponentReferenceCapture(4, value => _editor = (Cerberus.Components.Tasks.TaskPlanEditor)value);
                panel.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Always draws a back button, a title and a spacer. After that it draws the new-task form only
    /// in create mode before planning starts, or the Save button once planning has started. Because
    /// EditTask sets _planningStarted, edit mode always shows Save.
    /// </summary>
    private void RenderEditorHeader(RenderTreeBuilder header)
    {
        header.OpenComponent<MtIconButton>(0);
        header.AddComponentParameter(1, "Icon", CerberusIcons.Back);
        header.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, BackToList));
        header.AddComponentParameter(3, "Tooltip", "Back to list");
        header.CloseComponent();

        header.OpenComponent<MudText>(4);
        header.AddComponentParameter(5, "Typo", Typo.h6);
        header.AddComponentParameter(6, "ChildContent", (RenderFragment)(text =>
            text.AddContent(0, _viewMode == TasksViewMode.Create ? "Create Task" : "Edit Task")));
        header.CloseComponent();

        header.OpenComponent<MudSpacer>(7);
        header.CloseComponent();

        if (_viewMode == TasksViewMode.Create && !_planningStarted)
        {
            header.OpenComponent<MtTextField<string>>(8);
            header.AddComponentParameter(9, "Label", "Task Title");
            header.AddComponentParameter(10, "Style", "max-width: 300px;");
            header.AddComponentParameter(11, "Value", _newTaskTitle);
            header.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => { _newTaskTitle = value; }));
            header.CloseComponent();

            header.OpenComponent<MtSelect<TaskPriority>>(13);
            header.AddComponentParameter(14, "Label", "Priority");
            header.AddComponentParameter(15, "Style", "width: 140px;");
            header.AddComponentParameter(16, "Value", _selectedPriority);
            header.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<TaskPriority>(this, (TaskPriority value) => { _selectedPriority = value; }));
            header.AddComponentParameter(18, "ChildContent", (RenderFragment)(items =>
            {
                // Each RenderPriorityItem call reuses sequence numbers from 0. The regions give
                // every call its own numbering space, so the four items do not collide in the
                // diff.
                items.OpenRegion(0);
                RenderPriorityItem(items, TaskPriority.Low, CerberusIcons.PriorityLow, Color.Default, "Low");
                items.CloseRegion();
                items.OpenRegion(1);
                RenderPriorityItem(items, TaskPriority.Normal, CerberusIcons.PriorityNormal, Color.Info, "Normal");
                items.CloseRegion();
                items.OpenRegion(2);
                RenderPriorityItem(items, TaskPriority.High, CerberusIcons.PriorityHigh, Color.Warning, "High");
                items.CloseRegion();
                items.OpenRegion(3);
                RenderPriorityItem(items, TaskPriority.Critical, CerberusIcons.PriorityCritical, Color.Error, "Critical");
                items.CloseRegion();
            }));
            header.CloseComponent();

            header.OpenComponent<RepoSelect>(19);
            header.AddComponentParameter(20, "Value", _projectId);
            header.AddComponentParameter(21, "ValueChanged", EventCallback.Factory.Create<Guid>(this, (Guid value) => { _projectId = value; }));
            header.CloseComponent();

            header.OpenComponent<MtButton>(22);
            header.AddComponentParameter(23, "Variant", Variant.Filled);
            header.AddComponentParameter(24, "Color", Color.Primary);
            header.AddComponentParameter(25, "StartIcon", CerberusIcons.Running);
            header.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPlanningSession));
            // Only the title is checked here. A missing repo is caught inside
            // StartPlanningSession, which then silently does nothing.
            header.AddComponentParameter(27, "Disabled", string.IsNullOrWhiteSpace(_newTaskTitle));
            header.AddComponentParameter(28, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Start Planning")));
            header.CloseComponent();
        }
        else if (_planningStarted)
        {
            header.OpenComponent<MtButton>(29);
            header.AddComponentParameter(30, "Variant", Variant.Filled);
            header.AddComponentParameter(31, "Color", Color.Success);
            header.AddComponentParameter(32, "StartIcon", CerberusIcons.Save);
            header.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FinalizePlanAsync));
            header.AddComponentParameter(34, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Save Task")));
            header.CloseComponent();
        }
    }

    /// <summary>
    /// Draws one select option as a small colored icon followed by a text label, bound to the given
    /// priority value.
    /// </summary>
    private static void RenderPriorityItem(RenderTreeBuilder builder, TaskPriority value, string icon, Color color, string label)
    {
        builder.OpenComponent<MtSelectItem<TaskPriority>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(item =>
        {
            item.OpenComponent<MudStack>(0);
            item.AddComponentParameter(1, "Row", true);
            item.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
            item.AddComponentParameter(3, "Spacing", 1);
            item.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudIcon>(0);
                stack.AddComponentParameter(1, "Icon", icon);
                stack.AddComponentParameter(2, "Size", Size.Small);
                stack.AddComponentParameter(3, "Color", color);
                stack.CloseComponent();
                // Emitted as raw markup so the span can carry the scope attribute. The label is
                // inserted without encoding.
                stack.AddMarkupContent(4, $"<span {CssScope}>{label}</span>");
            }));
            item.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        // The handler is subscribed before the first load and removed in DisposeAsync.
        ViewState.KindChanged += OnViewKindChanged;
        await RefreshTasksAsync();
    }

    /// <summary>
    /// Re-renders so the list branch switches between board and list when the shared view state
    /// changes kind.
    /// </summary>
    private void OnViewKindChanged() => StateHasChanged();

    /// <summary>
    /// Working directory for the planning terminal. It is null when there is no current workspace
    /// or no project matches _projectId.
    /// </summary>
    private string? TerminalFolder => ChosenRepo?.Path;

    private string? TerminalKey => _currentTaskId is { } id ? TerminalKeys.Task(id) : null;

    /// <summary>
    /// Folder list given to ClaudeCommandLine.Build: the tasks folder for the current workspace and
    /// repo, or an empty array when either is missing.
    /// </summary>
    private IReadOnlyList<string> TaskFolders
    {
        get
        {
            var ws = WorkspaceService.CurrentWorkspace;
            var repo = ChosenRepo;
            return ws is null || repo is null ? Array.Empty<string>() : new[] { StoragePaths.TasksFolder(ws, repo) };
        }
    }

    private WorkspaceProject? ChosenRepo
    {
        get
        {
            var ws = WorkspaceService.CurrentWorkspace;
            if (ws is null) return null;
            // With _projectId at Guid.Empty, this returns null unless some project has an empty
            // id.
            return ws.Projects.FirstOrDefault(p => p.Id == _projectId);
        }
    }

    /// <summary>
    /// Runs on every parameter update. When ?create=true is present, it opens the create form and
    /// replaces the URL with /tasks, so the next parameter update sees Create as false and does not
    /// reopen the form.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (!Create)
        {
            return;
        }
        StartCreateTask();
        NavigationManager.NavigateTo("/tasks", forceLoad: false, replace: true);
    }

    /// <summary>
    /// On failure the error goes to stderr and the previous list stays shown. StateHasChanged is
    /// routed through InvokeAsync because this method is also reached from message-bus handlers.
    /// </summary>
    private async Task RefreshTasksAsync()
    {
        try
        {
            var tasks = await TaskService.LoadTasksAsync();
            _tasks = tasks.ToList();
            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to load tasks: {ex.Message}");
        }
    }

    /// <summary>
    /// _projectId is not reset, so the repo picked last time stays selected for the next task.
    /// </summary>
    private void StartCreateTask()
    {
        _viewMode = TasksViewMode.Create;
        _newTaskTitle = string.Empty;
        _currentTaskId = Guid.NewGuid();
        _currentTask = null;
        _planningStarted = false;
        _planFilePath = null;
        _selectedPriority = TaskPriority.Normal;

        StateHasChanged();
    }

    /// <summary>
    /// Order matters here. The task is created first so its file path exists. The editor then
    /// reloads to show the template. The preprompt, which reads _planFilePath, is built only after
    /// that path is set. The terminal starts only if it was captured and the repo folder resolves;
    /// otherwise the task exists but no session runs.
    /// </summary>
    private async Task StartPlanningSession()
    {
        if (string.IsNullOrWhiteSpace(_newTaskTitle) || _projectId == Guid.Empty)
        {
            return;
        }

        var initialContent = CreateInitialPlanContent();
        var request = new CreateTaskRequest(_newTaskTitle, initialContent, _projectId, _selectedPriority);

        var task = await TaskService.CreateTaskAsync(request);
        _currentTaskId = task.Id;
        _currentTask = task;
        _planFilePath = TaskService.GetTaskFilePath(task);
        _planningStarted = true;

        if (_editor is not null)
        {
            await _editor.ReloadFromDiskAsync();
        }

        if (_terminal is not null && TerminalFolder is { } folder)
        {
            var prompt = BuildPlanningPreprompt();
            // The preprompt is saved under the real task's terminal key, not the provisional id
            // from StartCreateTask.
            var promptPath = await Preprompts.SaveAsync(TerminalKeys.Task(task.Id), prompt);

            await _terminal.StartAsync(
                TerminalKeys.Task(task.Id),
                new Cerberus.Core.Terminals.TerminalLaunch(
                    folder,
                    ClaudeCommandLine.Build(TaskFolders, prepromptFile: promptPath, prompt: "Start the planning session.", command: ClaudeCli.TerminalCommand)));
        }

        StateHasChanged();
    }

    /// <summary>
    /// Template used as the initial body of the new task's plan file, with placeholder sections for
    /// the planning session to fill in.
    /// </summary>
    private static string CreateInitialPlanContent() => """
## Overview

[Describe what this task accomplishes]

## Implementation Plan

1. [First step]
2. [Second step]
3. [Third step]

## Files to Modify

- [ ] file1.cs
- [ ] file2.cs

## Testing Strategy

[How to verify this task is complete]

## Notes

[Additional notes and considerations]

""";

    /// <summary>
    /// Opens an existing task without starting a terminal session. _planningStarted is set so the
    /// header shows Save and BackToList tries to stop the terminal. _projectId falls back to
    /// Guid.Empty when the task has no target project. _selectedPriority is left unchanged.
    /// </summary>
    private void EditTask(CerberusTask task)
    {
        _viewMode = TasksViewMode.Edit;
        _currentTask = task;
        _currentTaskId = task.Id;
        _newTaskTitle = task.Title;
        _planFilePath = TaskService.GetTaskFilePath(task);
        _projectId = task.TargetProjectId ?? Guid.Empty;
        _planningStarted = true;

        StateHasChanged();
    }

    /// <summary>
    /// Selection from either view is treated as a request to edit.
    /// </summary>
    private void ViewTask(CerberusTask task)
    {
        EditTask(task);
    }

    /// <summary>
    /// Deletes only when the confirmation result is exactly true, so a dismissed dialog with a null
    /// result does nothing. The list is not reloaded here; it updates only if a TaskDeletedEvent
    /// reaches Consume.
    /// </summary>
    private async Task DeleteTask(Guid taskId)
    {
        var result = await DialogService.ShowMessageBoxAsync(
            "Delete Task",
            "Are you sure you want to delete this task? This action cannot be undone.",
            yesText: "Delete",
            cancelText: "Cancel");

        if (result == true)
        {
            try
            {
                await TaskService.DeleteTaskAsync(taskId);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to delete task: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Passes the selected task ids to the dialog, and reloads the list only when the dialog closes
    /// without being canceled.
    /// </summary>
    private async Task OpenAssignToSessionDialogAsync(IReadOnlyList<Guid> taskIds)
    {
        var parameters = new DialogParameters<Cerberus.Components.Dialogs.AssignTasksToSessionDialog>
        {
            { x => x.TaskIds, taskIds }
        };

        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<Cerberus.Components.Dialogs.AssignTasksToSessionDialog>(
            "Assign Tasks to Session",
            parameters,
            options);

        var result = await dialog.Result;

        if (result is not null && !result.Canceled)
        {
            await RefreshTasksAsync();
        }
    }

    /// <summary>
    /// The terminal is stopped only when a session may be running. Title, priority and project are
    /// kept here; StartCreateTask resets title and priority later.
    /// </summary>
    private async Task BackToList()
    {
        if (_terminal is not null && _planningStarted)
        {
            await _terminal.StopAsync();
        }
        _viewMode = TasksViewMode.List;
        _planningStarted = false;
        _currentTask = null;
        _currentTaskId = null;
        _planFilePath = null;

        await RefreshTasksAsync();
    }

    /// <summary>
    /// Also sets the flag when the terminal reports a session start it was not asked for here, so
    /// the header switches to Save.
    /// </summary>
    private void OnPlanningStarted()
    {
        _planningStarted = true;
        StateHasChanged();
    }

    private void OnPlanningEnded()
    {
        StateHasChanged();
    }

    private void OnPlanSaved()
    {
        StateHasChanged();
    }

    /// <summary>
    /// The editor saves first so the reload sees the final plan. BackToList then stops the terminal
    /// and reloads the list a second time.
    /// </summary>
    private async Task FinalizePlanAsync()
    {
        if (_editor is not null)
        {
            await _editor.SaveAsync();
        }

        await RefreshTasksAsync();
        await BackToList();
    }

    private string BuildPlanningPreprompt()
    {
        // Falls back to fixed wording when the title is blank or the plan path is not yet known.
        var title = string.IsNullOrWhiteSpace(_newTaskTitle) ? "Untitled Task" : _newTaskTitle;
        var planPath = _planFilePath ?? "the task file";

        return $"""
This is a Cerberus planning session for the task: "{title}"

Explore the codebase and create a detailed implementation plan. Write the plan to: {planPath}

This session only plans. An agent does the work later from that file, so do not make the changes yourself; write them into the plan.

The plan should include:
- Overview of what needs to be done
- Step-by-step implementation approach
- Files to create or modify
- Any dependencies or considerations
- Testing strategy

Start by exploring the codebase to understand the current state, then update the plan file with your findings.
""";
    }

    /// <summary>
    /// Each task event triggers a full reload, run through InvokeAsync so it executes on the
    /// component's dispatcher rather than the bus thread.
    /// </summary>
    protected override async Task Consume(TaskCreatedEvent message, CancellationToken ct)
    {
        await base.InvokeAsync(RefreshTasksAsync);
    }

    protected override async Task Consume(TaskUpdatedEvent message, CancellationToken ct)
    {
        await base.InvokeAsync(RefreshTasksAsync);
    }

    protected override async Task Consume(TaskDeletedEvent message, CancellationToken ct)
    {
        await base.InvokeAsync(RefreshTasksAsync);
    }

    /// <summary>
    /// Hides the base Dispose to also detach the KindChanged handler, so the injected view state
    /// stops calling StateHasChanged on this page after it is gone.
    /// </summary>
    public new ValueTask DisposeAsync()
    {
        base.Dispose();
        ViewState.KindChanged -= OnViewKindChanged;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// List shows the collection. Create and Edit share the editor layout and differ only in the
    /// header.
    /// </summary>
    private enum TasksViewMode
    {
        List,
        Create,
        Edit
    }
}

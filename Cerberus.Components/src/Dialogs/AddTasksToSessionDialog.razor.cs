/*
 * Shows a dialog for picking tasks to add to one session and hands the picked IDs to the session
 * manager. On first render it loads all tasks and keeps only unassigned ones that have a target
 * project whose repo has no landing in the session. The list is sorted by descending priority,
 * then by creation time. Confirming closes the dialog with the count of added tasks; a failure
 * keeps it open with the error text.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using MudBlazor;

namespace Cerberus.Components.Dialogs;

public partial class AddTasksToSessionDialog : ComponentBase
{
    [CascadingParameter]
    private MudBlazor.IMudDialogInstance? MudDialog { get; set; }

    [Parameter]
    public Guid SessionId { get; set; }

    [Parameter]
    public string SessionName { get; set; } = string.Empty;

    [Inject]
    private ISessionManager SessionManager { get; set; } = null!;

    [Inject]
    private ITaskService TaskService { get; set; } = null!;

    [Inject]
    private IWorkspaceService WorkspaceService { get; set; } = null!;

    private List<CerberusTask> _availableTasks = new();
    private HashSet<CerberusTask> _selectedTasks = new();
    private bool _isLoading = true;
    private bool _isAdding;
    private string? _errorMessage;

    /// <summary>
    /// Lazy projection: IDs are read from the selection only when AddTasksToSessionAsync enumerates
    /// them.
    /// </summary>
    private IEnumerable<Guid> SelectedTaskIds => _selectedTasks.Select(t => t.Id);

    /// <summary>
    /// With no current workspace the count becomes 0, so the repo column is hidden; it shows only
    /// for two or more projects.
    /// </summary>
    private bool ShowRepo => (WorkspaceService.CurrentWorkspace?.Projects.Count ?? 0) > 1;

    protected override async Task OnInitializedAsync()
    {
        await LoadAvailableTasksAsync();
    }

    private async Task LoadAvailableTasksAsync()
    {
        _isLoading = true;

        try
        {
            var allTasks = await TaskService.LoadTasksAsync();
            // If no session has this ID, session is null and the landing test passes, so every
            // unassigned task with a target project is listed.
            var session = SessionManager.GetSession(SessionId);

            // Unassigned tasks whose repo has no landing in this session yet.
            _availableTasks = allTasks
                .Where(t => t.SessionId == null
                            && t.TargetProjectId.HasValue
                            && session?.RepoFor(t.TargetProjectId) is not { Landing: not null })
                .OrderByDescending(t => t.Priority)
                .ThenBy(t => t.CreatedAt)
                .ToList();
        }
        catch (Exception)
        {
            // A load failure leaves an empty list and sets no error message; finally still clears
            // the loading flag.
            _availableTasks = new List<CerberusTask>();
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    private async Task AddTasksAsync()
    {
        if (_selectedTasks.Count == 0) return;

        _isAdding = true;
        _errorMessage = null;
        // Rendering before the await lets the busy state and cleared error show while the call
        // runs.
        StateHasChanged();

        try
        {
            var addedCount = await SessionManager.AddTasksToSessionAsync(SessionId, SelectedTaskIds);

            // The result carries the count returned by the session manager, which need not equal
            // the number selected.
            MudDialog?.Close(DialogResult.Ok(addedCount));
        }
        catch (Exception ex)
        {
            // The dialog stays open so the user can retry or cancel.
            _errorMessage = ex.Message;
        }
        finally
        {
            _isAdding = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Priorities outside the four listed fall back to the generic task icon.
    /// </summary>
    private static string GetPriorityIcon(TaskPriority priority) => priority switch
    {
        TaskPriority.Low => CerberusIcons.PriorityLow,
        TaskPriority.Normal => CerberusIcons.PriorityNormal,
        TaskPriority.High => CerberusIcons.PriorityHigh,
        TaskPriority.Critical => CerberusIcons.PriorityCritical,
        _ => CerberusIcons.Task
    };

    private static Color GetPriorityColor(TaskPriority priority) => priority switch
    {
        TaskPriority.Low => Color.Default,
        TaskPriority.Normal => Color.Info,
        TaskPriority.High => Color.Warning,
        TaskPriority.Critical => Color.Error,
        _ => Color.Default
    };

    private static Color GetStatusColor(Cerberus.Core.Tasks.TaskStatus status) => status switch
    {
        Cerberus.Core.Tasks.TaskStatus.Pending => Color.Default,
        Cerberus.Core.Tasks.TaskStatus.InProgress => Color.Primary,
        Cerberus.Core.Tasks.TaskStatus.Completed => Color.Info,
        Cerberus.Core.Tasks.TaskStatus.Blocked => Color.Success,
        _ => Color.Default
    };
}

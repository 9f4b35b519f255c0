/*
 * Shows a dialog that lets the user pick one session for a given set of task IDs and hand those
 * tasks to the session manager. On initialization it loads each task to collect the repos they
 * target. It then keeps the sessions, filtered by SessionKinds.OnlySessions, whose status is
 * Created, Running or Paused and which have no landing for any of those repos, newest first.
 * Rendering reads the selected ID, a busy flag and an error text. Confirming calls
 * AddTasksToSessionAsync and closes the dialog with its result, while an exception keeps the
 * dialog open and shows its message.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Input;
using MudBlazor;
using Variant = MudBlazor.Variant;

namespace Cerberus.Components.Dialogs;

/// <summary>
/// Dialog for assigning one or more tasks to an existing session. Offers every session
/// still able to take tasks: unfinished and, for every repo any of the selected tasks
/// targets, not yet landed in it.
/// </summary>
public class AssignTasksToSessionDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by the dialog host; when it is null, Cancel and Close do nothing because of the
    /// null-conditional calls.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Inject] private ISessionManager SessionManager { get; set; } = null!;
    [Inject] private ITaskService TaskService { get; set; } = null!;

    /// <summary>Tasks being assigned. Required.</summary>
    [Parameter] public IReadOnlyList<Guid> TaskIds { get; set; } = Array.Empty<Guid>();

    /// <summary>
    /// Null until the user picks an item or SelectExistingSession is called; HasDestination reads
    /// it to gate both the Add button and AssignTasksAsync.
    /// </summary>
    private Guid? _selectedSessionId;
    /// <summary>
    /// True only while AddTasksToSessionAsync is awaited; it disables Add and shows the spinner, so
    /// a second click cannot start another assignment.
    /// </summary>
    private bool _isAssigning;
    private string? _errorMessage;

    /// <summary>
    /// Empty until OnInitializedAsync replaces it, so an earlier render shows a disabled select and
    /// the info alert.
    /// </summary>
    private List<Session> _availableSessions = new();

    private bool HasDestination => _selectedSessionId.HasValue;
    public IReadOnlyList<Session> AvailableSessions => _availableSessions;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudText>(0);
            stack.AddComponentParameter(1, "Typo", Typo.body1);
            stack.AddComponentParameter(2, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, "Assign ");
                // With 1 task this reads "Assign 1 task to a session"; with 3 (or 0) the "s" is
                // added, as in "Assign 3 tasks to a session".
                text.AddContent(1, TaskIds.Count);
                text.AddContent(2, " task");
                text.AddContent(3, TaskIds.Count != 1 ? "s" : "");
                text.AddContent(4, " to a session");
            }));
            stack.CloseComponent();

            // Sequence numbers in this fragment continue from 3 through 16 so each frame keeps a
            // unique, stable number whether or not the alerts below render.
            stack.OpenComponent<MtSelect<Guid?>>(3);
            stack.AddComponentParameter(4, "Label", "Select Session");
            stack.AddComponentParameter(5, "Disabled", _availableSessions.Count == 0);
            stack.AddComponentParameter(6, "Value", _selectedSessionId);
            stack.AddComponentParameter(7, "ValueChanged",
                EventCallback.Factory.Create<Guid?>(this, value => _selectedSessionId = value));
            stack.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderSessionItems);
            stack.CloseComponent();

            if (_availableSessions.Count == 0)
            {
                stack.OpenComponent<MudAlert>(9);
                stack.AddComponentParameter(10, "Severity", Severity.Info);
                stack.AddComponentParameter(11, "Dense", true);
                stack.AddComponentParameter(12, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(0, "No session can take these tasks. Create a session first. A session takes no more tasks once it has completed or landed, or once one of these tasks' repos has landed in it.")));
                stack.CloseComponent();
            }

            // Holds the message from the last failed attempt; AssignTasksAsync clears it when the
            // next attempt starts.
            if (!string.IsNullOrEmpty(_errorMessage))
            {
                stack.OpenComponent<MudAlert>(13);
                stack.AddComponentParameter(14, "Severity", Severity.Error);
                stack.AddComponentParameter(15, "Dense", true);
                stack.AddComponentParameter(16, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(0, _errorMessage)));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    private void RenderSessionItems(RenderTreeBuilder builder)
    {
        foreach (var session in _availableSessions)
        {
            builder.OpenComponent<MtSelectItem<Guid?>>(0);
            // Cast to Guid? so the item's value type matches MtSelect<Guid?>.
            builder.AddComponentParameter(1, "Value", (Guid?)session.Id);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(item => RenderSessionLabel(item, session)));
            builder.CloseComponent();
        }
    }

    private static void RenderSessionLabel(RenderTreeBuilder builder, Session session)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Row", true);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Spacing", 2);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudIcon>(0);
            row.AddComponentParameter(1, "Icon", CerberusIcons.Sessions);
            row.AddComponentParameter(2, "Size", Size.Small);
            row.CloseComponent();

            row.OpenElement(3, "span");
            row.AddContent(4, session.Name);
            row.CloseElement();

            row.OpenComponent<MtBadge>(5);
            row.AddComponentParameter(6, "Size", Size.Small);
            row.AddComponentParameter(7, "Variant", Variant.Outlined);
            row.AddComponentParameter(8, "ChildContent", (RenderFragment)(badge =>
            {
                // Counts the tasks already in the session, e.g. 2 gives "2 tasks" and 1 gives "1
                // task".
                badge.AddContent(0, session.TaskIds.Count);
                badge.AddContent(1, " task");
                badge.AddContent(2, session.TaskIds.Count != 1 ? "s" : "");
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MtButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "assign-confirm");
        builder.OpenComponent<MtButton>(6);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AssignTasksAsync));
        builder.AddComponentParameter(8, "Color", Color.Primary);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        // Enabled only when a session is chosen and no assignment is in progress.
        builder.AddComponentParameter(10, "Disabled", _isAssigning || !HasDestination);
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
        {
            if (_isAssigning)
            {
                content.OpenComponent<MudProgressCircular>(0);
                content.AddComponentParameter(1, "Size", Size.Small);
                content.AddComponentParameter(2, "Indeterminate", true);
                content.AddComponentParameter(3, "Class", "mr-2");
                content.CloseComponent();
            }

            // The label stays "Add"; the spinner is only prepended while assigning.
            content.AddContent(4, "Add");
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // A set, so several tasks in the same repo add it once; a session is later dropped if any
        // of these repos has a non-null Landing in it.
        var repoIds = new HashSet<Guid>();
        foreach (var id in TaskIds)
        {
            // Tasks are fetched one at a time; a null task or a null TargetProjectId adds nothing.
            // Example: tasks A and B in repo R plus task C with no target give {R}.
            if ((await TaskService.GetTaskAsync(id))?.TargetProjectId is { } taskProjectId)
            {
                repoIds.Add(taskProjectId);
            }
        }

        // Only sessions still taking work are listed: Created, Running or Paused. Any other
        // status is left out.
        _availableSessions = SessionKinds.OnlySessions(SessionManager.GetSessions())
            .Where(s => s.Status is SessionStatus.Created or SessionStatus.Running or SessionStatus.Paused)
            .Where(s => !repoIds.Any(id => s.RepoFor(id)?.Landing != null))
            .OrderByDescending(s => s.CreatedAt)
            .ToList();
    }

    private void Cancel() => MudDialog?.Cancel();

    /// <summary>
    /// Pre-selects an existing session.
    /// </summary>
    public void SelectExistingSession(Guid sessionId)
    {
        // StateHasChanged is needed because this is called from outside the component's own event
        // handling, so the select and Add button would not refresh otherwise.
        _selectedSessionId = sessionId;
        StateHasChanged();
    }

    private async Task AssignTasksAsync()
    {
        // Repeats the button's disabled check in case the handler runs without a selection.
        if (!HasDestination)
        {
            return;
        }

        _isAssigning = true;
        _errorMessage = null;
        // Renders the spinner and clears any old error before the await below.
        StateHasChanged();

        try
        {
            // The ! is backed by the HasDestination check above; all TaskIds go in one call and
            // its result becomes the dialog's Ok data.
            var added = await SessionManager.AddTasksToSessionAsync(_selectedSessionId!.Value, TaskIds);
            MudDialog?.Close(DialogResult.Ok(added));
        }
        catch (Exception ex)
        {
            // Any exception keeps the dialog open with its message shown, so the user can pick
            // another session or cancel.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on success and failure alike, so Add is never left disabled.
            _isAssigning = false;
            StateHasChanged();
        }
    }
}

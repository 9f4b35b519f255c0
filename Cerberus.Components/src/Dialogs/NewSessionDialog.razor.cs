/*
 * Collects a session name, asks the session manager to create that session, and closes the dialog
 * with the new session as its result. If creation throws, the dialog stays open and shows the
 * exception's message.
 */
using Cerberus.Core.Sessions;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;

namespace Cerberus.Components.Dialogs;

public partial class NewSessionDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Inject] private ISessionManager SessionManager { get; set; } = null!;

    private string _sessionName = string.Empty;
    private bool _isCreating;
    private string? _errorMessage;

    private void Cancel() => MudDialog?.Cancel();

    private async Task CreateSessionAsync()
    {
        _isCreating = true;
        _errorMessage = null;
        // Re-renders before the await so the busy state and the cleared error show while creation
        // runs.
        StateHasChanged();

        try
        {
            var session = await SessionManager.CreateSessionAsync(_sessionName);
            // Only reached on success, so a failed attempt never closes the dialog.
            MudDialog?.Close(DialogResult.Ok(session));
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on both paths, so the busy flag is cleared even after an error.
            _isCreating = false;
            StateHasChanged();
        }
    }
}

/*
 * Lets a user manage a project's checks in a MudBlazor dialog: list, add, edit, reorder and remove
 * them. Every change goes to the check service first and is followed by a full reload of both the
 * checks and the suggestions. The dialog therefore shows what the service stored, including the
 * order after a move, rather than patching its own lists.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Verify;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using MudBlazor;

namespace Cerberus.Components.Verify;

/// <summary>
/// The checks a repository runs in its worktrees. Order matters — checks
/// can be moved earlier or later in the run.
/// </summary>
public partial class RepoChecksDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    [Inject] private ICheckService Checks { get; set; } = default!;

    [Parameter, EditorRequired] public Guid ProjectId { get; set; }

    private IReadOnlyList<RepoCheck> _checks = Array.Empty<RepoCheck>();
    private IReadOnlyList<SuggestedCheck> _suggestions = Array.Empty<SuggestedCheck>();

    private string? _newName;
    private string? _newCommand;

    /// <summary>
    /// Opens the dialog with the project's id as its only parameter, and the title uses the project
    /// name.
    /// </summary>
    public static async Task ShowAsync(IDialogService dialogs, WorkspaceProject repo)
    {
        var parameters = new DialogParameters<RepoChecksDialog>
        {
            { x => x.ProjectId, repo.Id }
        };
        var options = new DialogOptions { MaxWidth = MaxWidth.Medium, FullWidth = true, CloseButton = true };
        await dialogs.ShowAsync<RepoChecksDialog>($"Checks for {repo.Name}", parameters, options);
    }

    protected override Task OnParametersSetAsync() => LoadAsync();

    private async Task LoadAsync()
    {
        _checks = await Checks.GetChecksAsync(ProjectId);
        _suggestions = await Checks.SuggestAsync(ProjectId);
    }

    private async Task AddAsync(string name, string command)
    {
        await Checks.AddCheckAsync(ProjectId, name, command);
        await LoadAsync();
    }

    /// <summary>
    /// The fields are cleared only after the add and reload finish, so a failing call leaves the
    /// typed values in place.
    /// </summary>
    private async Task AddNewAsync()
    {
        await AddAsync(_newName!, _newCommand!);
        _newName = null;
        _newCommand = null;
    }

    private async Task UpdateAsync(RepoCheck check, string name, string command)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(command))
        {
            return; // a check with a blank field can't run
        }
        await Checks.UpdateCheckAsync(check.Id, name, command);
        await LoadAsync();
    }

    /// <summary>
    /// The offset is passed through unchanged, and the reload then picks up the service's new
    /// order.
    /// </summary>
    private async Task MoveAsync(RepoCheck check, int offset)
    {
        await Checks.MoveCheckAsync(check.Id, offset);
        await LoadAsync();
    }

    private async Task RemoveAsync(RepoCheck check)
    {
        await Checks.RemoveCheckAsync(check.Id);
        await LoadAsync();
    }

    /// <summary>
    /// Does nothing when the component is not hosted in a MudBlazor dialog, because no dialog
    /// instance cascades to it then.
    /// </summary>
    private void Close() => MudDialog?.Close();
}

using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Components.Theme;
using Cerberus.Components.Workspaces;
using Cerberus.Core.Projects;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.Files;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Dialogs;

/// <summary>
/// Creates a new workspace - a name plus any local library folders to drop into it -
/// then opens it. This is the workspace front door: it creates one on demand rather than
/// routing you to an existing workspace's settings.
/// </summary>
public partial class NewWorkspaceDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Inject] private IWorkspaceService WorkspaceService { get; set; } = null!;
    [Inject] private IProjectService ProjectService { get; set; } = null!;
    [Inject] private IFileOpenService FileOpenService { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IMessageBus MessageBus { get; set; } = null!;

    private readonly List<string> _folders = new();
    private string _name = string.Empty;
    private bool _busy;

    private bool CanCreate => !_busy && !string.IsNullOrWhiteSpace(_name);

    private void Cancel() => MudDialog?.Cancel();

    private async Task SelectFoldersAsync()
    {
        var folders = await FileOpenService.OpenFolderAsync("Select Folders", null, allowMultiple: true);
        // Skips empty paths and folders already listed, so picking the same folder twice never
        // adds a second row.
        _folders.AddRange(folders.Where(f => !string.IsNullOrEmpty(f)).Except(_folders).Distinct());
    }

    private async Task CreateAsync()
    {
        if (!CanCreate)
        {
            return;
        }

        _busy = true;
        try
        {
            var workspace = await WorkspaceService.CreateWorkspaceAsync(_name.Trim());

            if (_folders.Count > 0)
            {
                await AddFoldersAsync(workspace.Id);
            }

            // Closes the dialog before publishing, so the workspace opens only after the dialog is
            // gone. If creating the workspace or adding a folder throws, the dialog stays open and
            // the busy flag is still cleared.
            MudDialog?.Close(DialogResult.Ok(workspace.Id));
            await MessageBus.PublishAsync(new OpenWorkspace(workspace.Id));
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task AddFoldersAsync(Guid workspaceId)
    {
        // Sequential on purpose - each add fires its own dialog (the git-init offer), and letting
        // several pile up at once is the ugly version of this.
        foreach (var added in await AddAsync(workspaceId, _folders))
        {
            // Only a folder refused as not a repository gets the init offer. Every other result
            // passes through unchanged.
            var result = added is { Status: RepoAddStatus.NotGitRepository }
                ? await AddAfterInitOfferAsync(workspaceId, added)
                : added;

            // Null means the offer was declined, and that is not reported. Any other result that
            // is not Added is published as an error.
            if (result is { Status: not RepoAddStatus.Added })
            {
                await MessageBus.PublishAsync(new AddNotification(result.Message, Severity.Error));
            }
        }
    }

    // A scratch folder dropped in here gets the same git-init offer as one added from the Repos tab.
    // If accepted, the folder is inited and added to this workspace in the same breath.
    private async Task<RepoAddResult?> AddAfterInitOfferAsync(Guid workspaceId, RepoAddResult refused)
    {
        var outcome = await GitInitOffer.RunAsync(DialogService, ProjectService, refused.Path);
        if (outcome is null)
        {
            return null; // declined - the folder stays out
        }

        if (outcome.IsFailure)
        {
            // Keeps the refused path and status but uses the init error text when there is one.
            return refused with { Message = outcome.ErrorMessage ?? refused.Message };
        }

        var added = await AddAsync(workspaceId, [refused.Path]);
        // Falls back to the original refusal if the second add returns nothing, for example when
        // it failed and was already reported.
        return added.FirstOrDefault() ?? refused;
    }

    private async Task<IReadOnlyList<RepoAddResult>> AddAsync(Guid workspaceId, IReadOnlyList<string> folders)
    {
        var outcome = await WorkspaceService.AddProjectsAsync(workspaceId, folders);
        if (outcome.IsFailure)
        {
            await MessageBus.PublishAsync(new AddNotification(
                outcome.ErrorMessage ?? "The folders could not be added.", Severity.Error));
            // A whole-batch failure is reported once here, and the empty list means no per-folder
            // errors follow.
            return [];
        }

        return outcome.Value.Results;
    }
}

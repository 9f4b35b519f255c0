// Stand-in for outside code (Mythetech.Framework dialogs): the folder and file pickers, as a MudBlazor dialog that asks for paths.
using MudBlazor;
using Mythetech.Framework.Infrastructure.Files;

namespace Mythetech.Framework.Components.Dialogs;

/// <summary>Asks for one path (or several, one per line) and returns only paths that exist; cancel returns none.</summary>
public sealed class DialogFileOpenService(IDialogService dialogs) : IFileOpenService
{
    public Task<string[]> OpenFolderAsync(string title, string? initialDirectory = null, bool allowMultiple = false) =>
        AskAsync(title, folders: true, allowMultiple, initialDirectory, null);

    public Task<string[]> OpenFileAsync(string title, bool multiple = false, FileFilter[]? filters = null) =>
        AskAsync(title, folders: false, multiple, null, filters);

    private async Task<string[]> AskAsync(string title, bool folders, bool multiple, string? initial, FileFilter[]? filters)
    {
        var parameters = new DialogParameters<PathPromptDialog>
        {
            { d => d.Folders, folders },
            { d => d.Multiple, multiple },
            { d => d.InitialPath, initial },
            { d => d.Filters, filters }
        };
        var dialog = await dialogs.ShowAsync<PathPromptDialog>(title, parameters,
            new DialogOptions { MaxWidth = MaxWidth.Small, FullWidth = true, CloseOnEscapeKey = true });
        var result = await dialog.Result;
        return result is { Canceled: false, Data: string[] paths } ? paths : [];
    }
}

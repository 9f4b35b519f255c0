using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Dialogs;
using Mythetech.Framework.Components.Settings;

namespace Cerberus.Components.Dialogs;

/// <summary>
/// Settings dialog with Cancel / Done actions. Hosts <see cref="SettingsPanel"/>.
/// </summary>
public partial class SettingsDialog : ComponentBase
{
    private SettingsPanel? _panel;

    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    /// <summary>
    /// Optional section handed to the panel when the dialog opens.
    /// </summary>
    [Parameter]
    public string? InitialSection { get; set; }

    private void Cancel()
    {
        // Revert before closing so edits made in the panel are discarded rather than left applied.
        // A null panel (not yet rendered) just closes.
        _panel?.RevertChanges();
        MudDialog?.Close(DialogResult.Cancel());
    }

    /// <summary>
    /// The commit is awaited before closing, so the dialog reports Ok(true) only after the panel's
    /// changes are committed.
    /// </summary>
    private async Task Done()
    {
        if (_panel is not null)
            await _panel.CommitChangesAsync();

        MudDialog?.Close(DialogResult.Ok(true));
    }
}

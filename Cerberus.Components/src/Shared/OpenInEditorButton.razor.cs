using Cerberus.Components.Theme;
using Cerberus.Core.Editor;
using Cerberus.Core.Settings;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Components.Shared;

/// <summary>
/// Opens a folder in the editor command configured in Settings > General. The
/// button is omitted rather than disabled when no editor is configured — a
/// disabled control would advertise a capability the machine cannot offer.
/// </summary>
public partial class OpenInEditorButton
{
    [Parameter, EditorRequired]
    public string Folder { get; set; } = string.Empty;

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private ISettingsProvider Settings { get; set; } = null!;
    [Inject] private IEditorLauncher Launcher { get; set; } = null!;

    /// <summary>
    /// A missing settings object or a blank command both count as no editor.
    /// </summary>
    private bool HasEditor()
        => !string.IsNullOrWhiteSpace(Settings.GetSettings<GeneralSettings>()?.EditorCommand);

    private async Task OpenAsync()
    {
        // Settings can change after render, so the check is repeated before launching.
        if (!HasEditor())
        {
            return;
        }

        // A false result means the command did not start; the user gets a warning instead of
        // silence.
        if (!await Launcher.OpenAsync(Folder))
        {
            Snackbar.Add("The editor command could not start. Check it in Settings > General.", Severity.Warning);
        }
    }
}

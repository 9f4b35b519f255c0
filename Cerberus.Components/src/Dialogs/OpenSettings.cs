using Mythetech.Framework.Infrastructure.Commands;
using MudBlazor;

namespace Cerberus.Components.Dialogs;

/// <summary>
/// Builds a dialog command; the caller decides when to run it.
/// </summary>
public static class OpenSettings
{
    /// <summary>
    /// A dialog command that opens Settings, optionally on a specific section.
    /// The section is passed as a dialog parameter.
    /// </summary>
    public static ShowDialog At(string? section = null)
    {
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Medium,
            FullWidth = true,
            CloseOnEscapeKey = true
        };

        var parameters = new DialogParameters<SettingsDialog>();
        // With no section, InitialSection is not set and keeps the dialog's own default.
        if (section is not null)
        {
            parameters.Add(dialog => dialog.InitialSection, section);
        }

        return new ShowDialog(typeof(SettingsDialog), "Settings", options, parameters);
    }
}

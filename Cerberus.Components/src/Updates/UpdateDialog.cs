using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Desktop.Updates.Components;
using Mythetech.Framework.Infrastructure.Commands;
using MudBlazor;

namespace Cerberus.Components.Updates;

/// <summary>
/// The shared Update Available dialog, raised both by the background indicator and the
/// native menu so they can't drift apart.
/// </summary>
public static class UpdateDialog
{
    /// <summary>
    /// A new command on every call, so each publish carries its own options instance; Escape closes
    /// the dialog.
    /// </summary>
    public static ShowDialog Show() => new(
        typeof(UpdateProgressDialog),
        "Update Available",
        new DialogOptions
        {
            CloseOnEscapeKey = true,
            MaxWidth = MaxWidth.Medium
        });
}

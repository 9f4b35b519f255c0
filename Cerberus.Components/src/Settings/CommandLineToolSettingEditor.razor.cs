/*
 * Runs the command line tool install on request and tracks three things for the markup: whether an
 * install is running, any error text, and the path the installer returns.
 */
using Cerberus.Core.Runs.CommandLine;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Settings;
using MudBlazor;

namespace Cerberus.Components.Settings;

public partial class CommandLineToolSettingEditor : ComponentBase
{
    private bool _busy;
    private string? _failure;
    private string? _installedAt;

    [Inject]
    private ICommandLineToolInstaller Installer { get; set; } = null!;

    [Inject]
    private ILogger<CommandLineToolSettingEditor> Logger { get; set; } = null!;

    [Parameter, EditorRequired]
    public SettingsBase Settings { get; set; } = null!;

    [Parameter, EditorRequired]
    public System.Reflection.PropertyInfo Property { get; set; } = null!;

    [Parameter, EditorRequired]
    public SettingAttribute Attribute { get; set; } = null!;

    [Parameter]
    public EventCallback OnValueChanged { get; set; }

    private async Task InstallAsync()
    {
        _busy = true;
        // Clears any earlier error so a retry doesn't show old text next to a new result.
        _failure = null;
        try
        {
            _installedAt = await Installer.InstallAsync();
        }
        catch (CommandLineToolRefusedException refused)
        {
            _installedAt = null;
            _failure = refused.Message;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Logger.LogError(ex, "Installing the command line tool failed");
            _installedAt = null;
            _failure = "The command could not be installed.";
        }
        finally
        {
            // Runs in finally so the busy state ends even when an unhandled exception escapes.
            _busy = false;
        }
    }
}

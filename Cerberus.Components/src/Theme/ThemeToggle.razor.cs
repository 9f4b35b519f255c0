/*
 * Shows an icon for the current theme mode and writes the user's choice into the general settings,
 * then announces it through NotifySettingsChangedAsync. Consume re-renders on each
 * general-settings change message, so the icon stays current.
 */
using Cerberus.Core.Settings;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Common;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Settings.Events;

namespace Cerberus.Components.Theme;

/// <summary>
/// Menu for picking the light, dark or system theme; re-renders when the general settings change.
/// </summary>
public partial class ThemeToggle : ComponentConsumer<SettingsModelChanged<GeneralSettings>>
{
    [Inject] private ISettingsProvider Settings { get; set; } = null!;

    /// <summary>
    /// Missing settings fall back to System, which also selects the system icon.
    /// </summary>
    private Cerberus.Core.Settings.ThemeMode CurrentMode =>
        Settings.GetSettings<GeneralSettings>()?.Theme ?? Cerberus.Core.Settings.ThemeMode.System;

    private string ModeIcon => CurrentMode switch
    {
        Cerberus.Core.Settings.ThemeMode.Light => CerberusIcons.LightMode,
        Cerberus.Core.Settings.ThemeMode.Dark => CerberusIcons.DarkMode,
        _ => CerberusIcons.SystemMode
    };

    private async Task HandleModeChangedAsync(Cerberus.Core.Settings.ThemeMode mode)
    {
        var settings = Settings.GetSettings<GeneralSettings>();
        // Without loaded settings the choice is dropped.
        if (settings == null) return;

        settings.Theme = mode;
        await Settings.NotifySettingsChangedAsync(settings);
    }

    /// <summary>
    /// There is no state to update, because the icon is recomputed from the settings at render.
    /// </summary>
    protected override Task Consume(SettingsModelChanged<GeneralSettings> message, CancellationToken cancellationToken)
    {
        StateHasChanged();
        return Task.CompletedTask;
    }
}

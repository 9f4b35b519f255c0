/*
 * Renders a MudThemeProvider with the fixed Cerberus theme and keeps the shared app state's
 * dark-mode flag in step with the general settings' theme mode. After the first render, and again
 * on each general-settings change message, it resolves the mode to light, dark or the system
 * preference. It then re-renders so the provider receives the new flag.
 */
using Cerberus.Core.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mythetech.Framework.Components.Common;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Settings.Events;
using MudBlazor;

namespace Cerberus.Components.Theme;

/// <summary>
/// Hosts the MudBlazor theme provider and keeps the dark-mode state in line with the theme setting.
/// </summary>
public class CerberusThemeProvider : ComponentConsumer<SettingsModelChanged<GeneralSettings>>
{
    private MudThemeProvider? _themeProvider;

    [Inject] private CerberusAppState AppState { get; set; } = null!;
    [Inject] private ISettingsProvider Settings { get; set; } = null!;

    /// <summary>
    /// Missing settings count as System.
    /// </summary>
    private ThemeMode CurrentMode => Settings.GetSettings<GeneralSettings>()?.Theme ?? ThemeMode.System;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddComponentParameter(1, "ObserveSystemDarkModeChange", CurrentMode == ThemeMode.System);
        builder.AddComponentParameter(2, "Theme", CerberusTheme.Default);
        builder.AddComponentParameter(3, "IsDarkMode", AppState.IsDarkMode);
        builder.AddComponentParameter(4, "IsDarkModeChanged",
            EventCallback.Factory.Create<bool>(this, value => AppState.IsDarkMode = value));
        // ApplyThemeModeAsync needs this captured reference for the system query, which is why it
        // first runs after the first render rather than before.
        builder.AddComponentReferenceCapture(5, value => _themeProvider = (MudThemeProvider)value);
        builder.CloseComponent();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await ApplyThemeModeAsync();
            StateHasChanged();
        }
    }

    protected override async Task Consume(SettingsModelChanged<GeneralSettings> message, CancellationToken cancellationToken)
    {
        await ApplyThemeModeAsync();
        StateHasChanged();
    }

    private async Task ApplyThemeModeAsync()
    {
        // System mode queries the captured provider, so this must run only after the first render
        // has set _themeProvider.
        AppState.IsDarkMode = CurrentMode switch
        {
            ThemeMode.Light => false,
            ThemeMode.Dark => true,
            _ => await _themeProvider!.GetSystemDarkModeAsync()
        };
    }
}

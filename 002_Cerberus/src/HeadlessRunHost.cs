using Cerberus.Components.NativeMenu;
using Hermes.Blazor;
using Microsoft.Extensions.DependencyInjection;

namespace Cerberus;

/// <summary>
/// Runs the built app: the window (the page served by the Hermes host) until it is closed.
/// </summary>
public static class HeadlessRunHost
{
    public static async Task TryRunAsync(string[] args, HermesBlazorApp app)
    {
        // The native menu is built once the window's menu bar exists.
        app.Services.GetRequiredService<INativeMenuService>().Initialize(app.Services.GetRequiredService<Hermes.Menu.NativeMenuBar>());
        await app.RunAsync();
    }
}

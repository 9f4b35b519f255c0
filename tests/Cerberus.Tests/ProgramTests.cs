/*
 * Builds the program's host with its real service registrations and checks two things: every
 * registered service type resolves from a scope, and the welcome page renders its three entry
 * points. BuildProgram is the starting point the other test classes share, and ProgramUi copies
 * the program's registrations into a bunit context for component tests.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Bunit;
using Xunit;

namespace Cerberus.Tests;

public class ProgramTests
{
    /// <summary>The program's builder with every registration of Program, built.</summary>
    internal static (Hermes.Blazor.HermesBlazorAppBuilder Builder, Hermes.Blazor.HermesBlazorApp App) BuildProgram()
    {
        // Port 0 lets the system pick a free port, so apps built by tests running side by side
        // don't compete for one address.
        var builder = CerberusApp.CreateBuilder(["--urls", "http://127.0.0.1:0"]);
        Program.AddServices(builder);
        return (builder, builder.Build());
    }

    /// <summary>A bunit renderer whose services are the program's own registrations (bunit keeps its renderer,
    /// navigation and JS).</summary>
    internal static BunitContext ProgramUi()
    {
        var (builder, app) = BuildProgram();
        // The built app is disposed at once; only the builder's service descriptors are reused
        // below.
        app.DisposeAsync().AsTask().GetAwaiter().GetResult();
        var ui = new BunitContext { JSInterop = { Mode = JSRuntimeMode.Loose } };
        // Matching is by service type alone, so a type the context already registers keeps out
        // every descriptor the program has for it, including extra implementations.
        var own = ui.Services.Select(d => d.ServiceType).ToHashSet();
        foreach (var descriptor in builder.Services.Where(d => !own.Contains(d.ServiceType)))
            ui.Services.Add(descriptor);
        return ui;
    }

    [Fact]
    public async Task EveryRegisteredServiceResolves()
    {
        var (builder, app) = BuildProgram();
        await using var _ = app;
        await using var scope = app.Services.CreateAsyncScope();
        // As in a circuit, whose navigation manager knows the page's address.
        ((IHostEnvironmentNavigationManager)scope.ServiceProvider.GetRequiredService<NavigationManager>())
            .Initialize("http://127.0.0.1/", "http://127.0.0.1/");
        var failures = new List<string>();
        // Open generic types can't be resolved as they stand, so they are left out. Distinct stops
        // a type with several registrations from being checked more than once, and GetServices
        // builds every implementation of a type, not only the last one registered.
        foreach (var type in builder.Services.Select(d => d.ServiceType).Where(t => !t.ContainsGenericParameters).Distinct())
        {
            // ToList enumerates the result so each implementation is actually constructed inside
            // the try, where a failure is recorded rather than thrown.
            try { scope.ServiceProvider.GetServices(type).ToList(); }
            catch (Exception e) { failures.Add($"{type}: {e.GetBaseException().Message}"); }
        }
        Assert.Empty(failures);
    }

    [Fact]
    public async Task WelcomePageOffersNewWorkspaceOpenFolderAndOpenWorkspace()
    {
        var (_, app) = BuildProgram();
        await using var __ = app;
        await using var scope = app.Services.CreateAsyncScope();
        await using var renderer = new HtmlRenderer(scope.ServiceProvider, scope.ServiceProvider.GetRequiredService<ILoggerFactory>());
        var html = await renderer.Dispatcher.InvokeAsync(async () => (await renderer.RenderComponentAsync<Cerberus.Components.Pages.Index>()).ToHtmlString());
        Assert.Contains("New Workspace", html);
        Assert.Contains("Open Folder", html);
        Assert.Contains("Open Workspace...", html);
    }
}

/*
 * Starts the desktop app: it builds the Hermes Blazor host with every registration from
 * AddServices, links the window's focus events to the focus tracker, and runs the auto-update
 * startup hook. It then hands control to HeadlessRunHost. After that returns or throws, the
 * service provider is disposed. Only then, if Velopack has an update waiting for restart, it is
 * applied once the process exits. Update and disposal failures are logged and never stop the
 * remaining steps.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Cerberus.Core;
using Cerberus.Core.Agents;
using Cerberus.Core.Agents.Services;
using Cerberus.Core.Notifications;
using Cerberus.Core.Notifications.Services;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Orchestration.Services;
using Cerberus.Core.Runs;
using Cerberus.Core.Runs.CommandLine;
using Cerberus.Core.Runs.Inbox.Services;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Services;
using Cerberus.Core.Terminals;
using Cerberus.Core.Terminals.Services;
using Cerberus.Core.Workspaces;
using Cerberus.Components;
using Cerberus.Components.Theme;
using Hermes;
using Hermes.Diagnostics;
using Hermes.Blazor;
using MudBlazor.Services;
using Mythetech.Framework.Desktop.Extensions;
using Mythetech.Framework.Infrastructure.Extensions;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.Mcp;
using Mythetech.Framework.Infrastructure.Mcp.Server;
using Mythetech.Platform.Sdk.Diagnostics;
using Mythetech.Platform.Sdk.Telemetry.Extensions;
using Cerberus.Core.Diagnostics;
using Mythetech.Platform.Sdk;
using Mythetech.Framework.Desktop.Updates;
using Mythetech.Framework.Desktop.Updates.Velopack;
using Velopack;

namespace Cerberus;

public class Program
{
    [STAThread]
    public static async Task Main(string[] args)
    {
        // Attached before the builder runs, so failures during building or startup are also
        // written to standard error.
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
            Console.Error.WriteLine($"Unhandled exception: {error.ExceptionObject}");

        var builder = CerberusApp.CreateBuilder(args);
        AddServices(builder);

        var app = builder.Build();

        // The window's focus gates the desktop notifications.
        var focus = app.Services.GetRequiredService<WindowFocusTracker>();
        // Each focus change calls MarkFocused or MarkUnfocused on the resolved tracker, and
        // IWindowFocusState resolves through the same WindowFocusTracker registration.
        app.Window.FocusChanged += focused => { if (focused) focus.MarkFocused(); else focus.MarkUnfocused(); };

        var logger = app.Services.GetRequiredService<ILogger<Program>>();
        logger.LogInformation("Cerberus App built, starting WebView");

        UpdateManager? updateManager = null;
        try
        {
            var updateService = app.Services.GetRequiredService<IUpdateService>();
            // The manager is kept only for the Velopack implementation, and any other update
            // service leaves it null. That null skips the apply-on-exit step at the end of Main.
            updateManager = updateService is VelopackUpdateService velopackUpdateService
                ? velopackUpdateService.UpdateManager
                : null;
            if (updateService != null)
            {
                var updateHook = new AutoUpdateStartupHook(updateService);
                // Runs before the headless run host. If resolving or starting the hook throws, the
                // catch below logs a warning and startup continues without it.
                await updateHook.OnStartingAsync(WebViewWindow.Current);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Velopack activation hook failed");
        }

        try
        {
            // Called once, before the run host receives the arguments.
            Cerberus.Core.Runs.CommandLine.CommandLineToolUpdater.DisableDowngradeOnThisProcess();

            // The finally block below disposes services whether this returns normally or throws.
            await HeadlessRunHost.TryRunAsync(args, app);
        }
        finally
        {
            try
            {
                // Disposal happens only when the provider implements IAsyncDisposable. Any
                // exception is logged and swallowed so the pending-update step after this block
                // still runs.
                if (app.Services is IAsyncDisposable services)
                {
                    await services.DisposeAsync();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Service shutdown during Hermes close settled on an exception; continuing restart/exit");
            }
        }

        // With a null manager, or with no pending update, the pattern fails and nothing is
        // applied. Otherwise Velopack waits for this process to exit, then applies the update
        // silently without relaunching.
        if (updateManager?.UpdatePendingRestart is { } pending)
            updateManager.WaitExitThenApplyUpdates(pending, silent: true, restart: false);
    }

    /// <summary>
    /// Every registration of the program, on the builder that <see cref="CerberusApp"/> made.
    /// </summary>
    internal static void AddServices(Hermes.Blazor.HermesBlazorAppBuilder builder)
    {

        builder.Services.AddWorkspaceService();
        // The installer gets the user profile folder and the running executable's path, read when
        // the singleton is first resolved.
        builder.Services.AddSingleton<Cerberus.Core.Runs.CommandLine.ICommandLineToolInstaller>(
            _ => new Cerberus.Core.Runs.CommandLine.Services.CommandLineToolInstaller(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Cerberus.Core.Runs.CommandLine.ExecutablePath.Current()));

        // Silent self-update from the release feed.
        builder.Services.AddPlatformServices(p => p.ProductKey = "YOUR_PRODUCT_KEY");
        builder.Services.AddPlatformDiagnostics(crash => crash.Enabled = false);
        // The callback builds the feed address from the platform argument and passes the release
        // channel through unchanged.
        builder.Services.AddVelopackUpdateSource((options, platform, channel) =>
        {
            options.UpdateUrl = $"https://updates.example/releases/cerberus/{platform}";
            options.Channel = channel;
        });
        builder.Services.AddHostedService<AutoUpdateService>();
        // Each interface below resolves through its concrete type, so it gets whatever instance
        // that concrete registration provides.
        builder.Services.AddSingleton<IWindowFocusState>(sp => sp.GetRequiredService<WindowFocusTracker>());
        // The inbox watcher is resolved from the container and registered as an async
        // initialization hook.
        builder.Services.AddAsyncInitializationHook(sp => sp.GetRequiredService<DispatchInboxWatcher>());
        builder.Services.AddSingleton<IWorkspaceLocks>(_ => Cerberus.Core.Workspaces.Services.WorkspaceLocks.ForThisProcess());
        builder.Services.AddSingleton<IClaudeCliState>(sp => sp.GetRequiredService<ClaudeCliState>());
        builder.Services.AddSingleton<IAgentReadiness>(sp => sp.GetRequiredService<AgentReadiness>());
        builder.Services.AddMcpServer(options =>
        {
            options.ServerName = "Cerberus";
            // The MCP server's HTTP port is a constant and is not read from configuration.
            options.HttpPort = 3335;
        });

        // PlanningTools backs both IPlanningTools and ICerberusToolServer.
        builder.Services.AddSingleton<IPlanningTools>(sp => sp.GetRequiredService<PlanningTools>());
        builder.Services.AddSingleton<ICerberusToolServer>(sp => sp.GetRequiredService<PlanningTools>());

        builder.Services.AddSingleton<ISessionOrchestrator>(sp => sp.GetRequiredService<SessionOrchestrator>());
        // SessionService backs both ISessionService and IAgentCapacity.
        builder.Services.AddSingleton<ISessionService>(sp => sp.GetRequiredService<SessionService>());
        builder.Services.AddSingleton<IAgentCapacity>(sp => sp.GetRequiredService<SessionService>());

        // Telemetry — shared Platform helpers
        var telemetry = new Mythetech.Platform.Sdk.Telemetry.PlatformTelemetryOptions();
        // The section is bound once, at registration. The same options object feeds
        // ConfigurePlatformTelemetry and the OpenTelemetry resource below, so both use identical
        // values.
        builder.Configuration.GetSection("Platform:Telemetry").Bind(telemetry);
        builder.Services.ConfigurePlatformTelemetry(telemetry);

        // OpenTelemetry
        builder.Services.AddOpenTelemetry()
            .ConfigureResource(resource =>
            {
                Mythetech.Platform.Sdk.Telemetry.PlatformTelemetryExtensions.AddPlatformResource(resource, telemetry);
            });

        // ClearProviders removes the default providers, leaving only the single-line console and
        // crash capture. With the format below, a line logged at 2:03:07 PM starts with "14:03:07
        // ".
        builder.Logging
            .ClearProviders()
            .AddSimpleConsole(options =>
            {
                options.TimestampFormat = "HH:mm:ss ";
                options.SingleLine = true;
            })
            .AddCrashCapture();

        // Error Reporting
        builder.Services.AddPlatformErrorReporting(options => { options.AnonymousSessionId = HermesSession.AnonymousSessionId;
        // Error reporting is registered with the anonymous session id but switched off, as crash
        // diagnostics are above.
        options.Enabled = false; });

        // Evaluated once here, this flag enables dev tools and the context menu only in the
        // Development environment.
        var isDevelopment = builder.Environment.IsDevelopment();

        // Configure Hermes WebView window
        builder.AddMythetechApp(new System.Drawing.Size(1920, 1080), new System.Drawing.Size(1280, 800), window =>
        {
            window.Title = "Cerberus";
            window.Width = 1920;
            window.Height = 1080;
            window.CenterOnScreen = true;
            window.DevToolsEnabled = isDevelopment;
            window.ContextMenuEnabled = isDevelopment;
            window.CustomTitleBar = true;
            window.WindowStateKey = "";
        });

        // MudBlazor
        builder.Services.AddMudServices();
        // Cerberus Core is registered last and receives the builder's configuration.
        builder.Services.AddCerberusServices();

        // Agents + Claude CLI surface.
        builder.Services.AddAgentsServices();

        // Diagnostics
        builder.Services.AddDiagnosticsCore();

        // Cerberus Core
        builder.Services.AddCerberusCore(builder.Configuration);
    }
}

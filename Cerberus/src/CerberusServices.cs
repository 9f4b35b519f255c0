/*
 * Registers the desktop app's own pieces: the state classes its UI components share, settings
 * editors, key bindings, and the platform services the Core leaves to the host, such as the native
 * notifier, workspace windows and the diagnostics switches. Most are singletons shared across the
 * app; BreadcrumbService and ScriptsSmokeCheck are scoped, so each DI scope gets its own instance.
 */
using Cerberus.Components.Agents;
using Cerberus.Components.Dashboard;
using Cerberus.Components.Infrastructure;
using Cerberus.Components.Infrastructure.Breadcrumbs;
using Cerberus.Components.Licensing;
using Cerberus.Components.NativeMenu;
using Cerberus.Components.Plans;
using Cerberus.Components.Runs;
using Cerberus.Components.Shared;
using Cerberus.Components.Shell;
using Cerberus.Components.Tasks;
using Cerberus.Components.Theme;
using Cerberus.Components.Updates;
using Cerberus.Components.Workspaces;
using Cerberus.Components.Worktrees;
using Cerberus.Components.ModelRoles;
using Cerberus.Components.Settings;
using Cerberus.Core.Diagnostics;
using Cerberus.Core.ModelRoles;
using Cerberus.Core.Runs.CommandLine;
using Cerberus.Core.Licensing;
using Cerberus.Core.Notifications;
using Cerberus.Diagnostics;
using Cerberus.NativeMenu;
using Cerberus.Notifications;
using Cerberus.Workspaces;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Framework.Components.Settings;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.Keyboard;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus;

/// <summary>
/// The UI's state classes and the program's own services.
/// </summary>
public static class CerberusServiceCollectionExtensions
{
    public static IServiceCollection AddCerberusServices(this IServiceCollection services)
    {
        services.AddConsumer<ShellDataState>();
        services.AddConsumer<DashboardState>();
        services.AddConsumer<RunsState>();
        services.AddConsumer<UpdateCommandConsumer>();
        services.AddScoped<BreadcrumbService>();
        services.AddSingleton<AgentHighlightState>();
        services.AddSingleton<PlanSeedState>();
        services.AddSingleton<OpenDocumentState>();
        services.AddSingleton<MarkdownViewState>();
        services.AddSingleton<TasksViewState>();
        services.AddSingleton<CerberusAppState>();
        services.AddSingleton<MenuUpdateCheckState>();
        services.AddSingleton<WorktreeNames>();
        // The system clock is registered as an instance, so a service asking for TimeProvider gets
        // the real clock unless a later registration replaces it.
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton(new LicenseSectionContent(typeof(LicenseSettingsContent)));
        services.AddSingleton<INativeMenuCommandDispatcher, NativeMenuCommandDispatcher>();
        // This is the only scoped smoke check, and it joins the Core's singleton checks under
        // ISmokeCheck. The full set should therefore be resolved from a scope, not from the root
        // provider.
        services.AddScoped<ISmokeCheck, ScriptsSmokeCheck>();
        services.AddKeyBindings(CerberusKeyBindings.Configure);
        services.AddSettingEditor<ModelChainSetting, ModelChainSettingEditor>();
        services.AddSettingEditor<ApiKeysSetting, ApiKeysSettingEditor>();
        services.AddSettingEditor<ClaudeCodeStatusSetting, ClaudeCodeStatusSettingEditor>();
        services.AddSettingEditor<LocalServerStatusSetting, LocalServerStatusSettingEditor>();
        services.AddSettingEditor<CommandLineToolSetting, CommandLineToolSettingEditor>();

        services.AddSingleton<INativeMenuService, NativeMenuService>();
        // Supplies the INativeNotifier that the Core's registrations leave to the host; without
        // it, resolving that interface fails.
        services.AddSingleton<INativeNotifier, HermesNativeNotifier>();
        services.AddAsyncInitializationHook<NotificationPermissionHook>();
        services.AddSingleton<IWorkspaceWindows, WorkspaceWindows>();
        // These three are the diagnostics switches the Core expects the host to provide. As
        // singletons, each has one instance shared by every consumer.
        services.AddSingleton<ICrashReportingSwitch, PlatformCrashReportingSwitch>();
        services.AddSingleton<IErrorReportingSwitch, PlatformErrorReportingSwitch>();
        services.AddSingleton<IUsageDiagnosticsSwitch, PlatformTelemetrySwitch>();
        // Returns the same collection so the host can chain further registrations.
        return services;
    }
}

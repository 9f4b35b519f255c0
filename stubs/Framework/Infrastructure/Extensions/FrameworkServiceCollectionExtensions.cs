// Stand-in for outside code (Mythetech.Framework): registers the framework's infrastructure services.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mythetech.Framework.Infrastructure.Files;
using Mythetech.Framework.Infrastructure.Guards;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.Keyboard;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Secrets;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Shell;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Mythetech.Framework.Infrastructure.Extensions;

public static class FrameworkServiceCollectionExtensions
{
    /// <summary>
    /// Message bus, settings (files in <c>~/.config/&lt;appName&gt;/settings</c>), initialization host, smoke context,
    /// JS guard, shell executor, secrets (<c>~/.config/&lt;appName&gt;/secrets.json</c>), link/show-file opening and
    /// the key-binding builder. Existing registrations of these services are kept.
    /// </summary>
    public static IServiceCollection AddMythetechFramework(this IServiceCollection services, string appName = "Cerberus")
    {
        services.TryAddSingleton<IMessageBus, InMemoryMessageBus>();
        services.TryAddSingleton<ISettingsStorage>(_ => FileSettingsStorage.ForApp(appName));
        services.TryAddSingleton<SettingsProvider>();
        services.TryAddSingleton<ISettingsProvider>(sp => sp.GetRequiredService<SettingsProvider>());
        services.TryAddSingleton<IAsyncInitializationHost, AsyncInitializationHost>();
        services.TryAddSingleton<SmokeTestContext>();
        services.TryAddSingleton<ISmokeTestContext>(sp => sp.GetRequiredService<SmokeTestContext>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, SmokeCircuitHandler>());
        services.TryAddSingleton<IJsGuardService, JsGuardService>();
        services.TryAddSingleton<IShellExecutor, ShellExecutor>();
        services.TryAddSingleton(_ => FileSecretStore.ForApp(appName));
        services.TryAddSingleton<ISecretManager>(sp => sp.GetRequiredService<FileSecretStore>());
        services.TryAddSingleton<ISecretWriter>(sp => sp.GetRequiredService<FileSecretStore>());
        services.TryAddSingleton<XdgOpenService>();
        services.TryAddSingleton<ILinkOpenService>(sp => sp.GetRequiredService<XdgOpenService>());
        services.TryAddSingleton<IShowFileService>(sp => sp.GetRequiredService<XdgOpenService>());
        services.AddKeyBindings(_ => { });
        return services;
    }
}

using Microsoft.Extensions.DependencyInjection;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Diagnostics;

public static class DiagnosticsServiceCollectionExtensions
{
    /// <summary>
    /// The diagnostics consent and what keeps it in step with settings and the license. The host
    /// registers the three reporting switches it drives.
    /// </summary>
    public static IServiceCollection AddDiagnosticsCore(this IServiceCollection services)
    {
        services.AddSingleton<DiagnosticsConsent>();
        services.AddAsyncInitializationHook<DiagnosticsConsentHook>();
        services.AddConsumer<DiagnosticsConsentSynchronizer>();
        services.AddConsumer<LicenseDiagnosticsSynchronizer>();
        return services;
    }
}

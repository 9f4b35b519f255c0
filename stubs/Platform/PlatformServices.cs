// Stand-in for outside code (Mythetech.Platform.Sdk): registers the platform's licensing and bug-report services.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mythetech.Platform.Sdk.Diagnostics;
using Mythetech.Platform.Sdk.Licensing;

namespace Mythetech.Platform.Sdk;

public sealed class PlatformServicesOptions
{
    /// <summary>Identifies the product to the platform.</summary>
    public string? ProductKey { get; set; }
}

public static class PlatformServiceCollectionExtensions
{
    /// <summary>
    /// The licence key validator (accepts no key), the licence refresh service (always refuses) and bug reporting
    /// (written to the local outbox).
    /// </summary>
    public static IServiceCollection AddPlatformServices(this IServiceCollection services, Action<PlatformServicesOptions>? configure = null)
    {
        var options = new PlatformServicesOptions();
        configure?.Invoke(options);
        services.TryAddSingleton(options);
        services.TryAddSingleton<ILicenseKeyValidator, StandInLicenseKeyValidator>();
        services.TryAddSingleton<ILicenseRefreshService, RefusingLicenseRefreshService>();
        services.TryAddSingleton<IBugReportingService, OutboxBugReportingService>();
        return services;
    }
}

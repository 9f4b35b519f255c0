// Stand-in for outside code (Mythetech.Platform.Sdk telemetry): usage telemetry options and the OpenTelemetry resource.
using System.Reflection;
using Hermes;
using OpenTelemetry.Resources;

namespace Mythetech.Platform.Sdk.Telemetry;

/// <summary>Bound from configuration section "Platform:Telemetry".</summary>
public sealed class PlatformTelemetryOptions
{
    /// <summary>Usage telemetry is written only while this is on (the diagnostics switch sets it).</summary>
    public bool Enabled { get; set; }

    public string ServiceName { get; set; } = Assembly.GetEntryAssembly()?.GetName().Name ?? "app";

    public string? ServiceVersion { get; set; } =
        Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
}

public static class PlatformTelemetryExtensions
{
    /// <summary>Describes this process: service name and version, and the anonymous session as the instance id.</summary>
    public static ResourceBuilder AddPlatformResource(ResourceBuilder resource, PlatformTelemetryOptions options) =>
        resource.AddService(options.ServiceName, serviceVersion: options.ServiceVersion, autoGenerateServiceInstanceId: false,
            serviceInstanceId: HermesSession.AnonymousSessionId);
}

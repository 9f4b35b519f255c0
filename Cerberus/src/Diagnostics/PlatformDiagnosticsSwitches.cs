/*
 * Three toggles that each implement a reporting or telemetry switch interface by flipping the
 * `Enabled` flag on an injected options object, so whoever shares that object sees the change. The
 * crash toggle also drives the process-wide static `HermesCrashInterceptor`. Enabling it sets the
 * interceptor's product name, version and callback, then turns it on. Disabling it only turns the
 * interceptor off.
 */
using System.Reflection;
using Cerberus.Core.Diagnostics;
using Hermes.Contracts.Diagnostics;
using Hermes.Diagnostics;
using Mythetech.Platform.Sdk.Diagnostics;
using Mythetech.Platform.Sdk.Telemetry;

namespace Cerberus.Diagnostics;

/// <summary>
/// Toggles the platform SDK's in-process crash interceptor. On enable it also
/// wires <see cref="ICrashReportingService.ReportCrash"/> as the interceptor's
/// callback.
/// </summary>
internal sealed class PlatformCrashReportingSwitch : ICrashReportingSwitch
{
    /// <summary>
    /// Read once per process from the `Program` assembly's informational version attribute, falling
    /// back to "unknown" when that attribute is absent.
    /// </summary>
    private static readonly string Version =
        typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";

    private readonly ICrashReportingService _crashReporter;
    private readonly CrashReportingOptions _options;

    public PlatformCrashReportingSwitch(ICrashReportingService crashReporter, CrashReportingOptions options)
    {
        _crashReporter = crashReporter;
        _options = options;
    }

    public void SetEnabled(bool enabled)
    {
        // The options flag is updated in both branches, before the interceptor is touched.
        _options.Enabled = enabled;
        if (enabled)
        {
            // Name, version and callback are assigned before `Enable`, so the interceptor never
            // runs without them.
            HermesCrashInterceptor.ProductName = "Cerberus";
            HermesCrashInterceptor.ProductVersion = Version;
            HermesCrashInterceptor.OnCrash = (HermesCrashContext context) => _crashReporter.ReportCrash(context);
            HermesCrashInterceptor.Enable();
        }
        else
        {
            HermesCrashInterceptor.Disable();
        }
    }
}

internal sealed class PlatformErrorReportingSwitch : IErrorReportingSwitch
{
    private readonly ErrorReportingOptions _options;

    public PlatformErrorReportingSwitch(ErrorReportingOptions options)
    {
        _options = options;
    }

    public void SetEnabled(bool enabled)
    {
        // Only the shared options flag changes here; nothing else is started or stopped.
        _options.Enabled = enabled;
    }
}

internal sealed class PlatformTelemetrySwitch : IUsageDiagnosticsSwitch
{
    private readonly PlatformTelemetryOptions _options;

    public PlatformTelemetrySwitch(PlatformTelemetryOptions options)
    {
        _options = options;
    }

    public void SetEnabled(bool enabled)
    {
        // Same pattern as error reporting: the telemetry options object carries the whole on/off
        // state.
        _options.Enabled = enabled;
    }
}

using Cerberus.Core.Licensing;
using Cerberus.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Mythetech.Framework.Infrastructure.Smoke;
using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Core.Diagnostics;

/// <summary>
/// Applies the effective diagnostics choices to the switches the telemetry channels
/// read - usage, crash and error reporting separately. Effective means the stored
/// preference gated by licensing: with licensing on, the license decides and no
/// toggle applies; with it off, usage and crash reporting follow their toggles and
/// error reporting stays off. A smoke-test run forces everything off.
/// </summary>
internal sealed class DiagnosticsConsent
{
    private readonly IUsageDiagnosticsSwitch _usageDiagnostics;
    private readonly ICrashReportingSwitch _crashReporting;
    private readonly IErrorReportingSwitch _errorReporting;
    private readonly IOptions<LicensingOptions> _licensing;
    private readonly ILicenseService _license;
    private readonly ISmokeTestContext _smoke;
    private readonly ILogger<DiagnosticsConsent> _logger;
    private readonly Lock _sync = new();

    public DiagnosticsConsent(
        IUsageDiagnosticsSwitch usageDiagnostics,
        ICrashReportingSwitch crashReporting,
        IErrorReportingSwitch errorReporting,
        IOptions<LicensingOptions> licensing,
        ILicenseService license,
        ISmokeTestContext smoke,
        ILogger<DiagnosticsConsent> logger)
    {
        _usageDiagnostics = usageDiagnostics;
        _crashReporting = crashReporting;
        _errorReporting = errorReporting;
        _licensing = licensing;
        _license = license;
        _smoke = smoke;
        _logger = logger;
    }

    public void Apply(DiagnosticsSettings? settings)
    {
        // The lock keeps the three switches and the log line from one call together, since the
        // init hook and both synchronizers can call Apply at the same time.
        lock (_sync)
        {
            // Smoke-test mode wins over both licensing and the stored settings.
            var choices = _smoke.IsEnabled
                ? DiagnosticsChoices.AllOff
                : Allowed(settings);
            _usageDiagnostics.SetEnabled(choices.UsageTelemetry);
            _crashReporting.SetEnabled(choices.CrashReporting);
            _errorReporting.SetEnabled(choices.ErrorReporting);
            _logger.LogInformation(
                "Usage diagnostics {UsageDiagnostics}, crash reporting {CrashReporting}, error reporting {ErrorReporting}",
                OnOff(choices.UsageTelemetry), OnOff(choices.CrashReporting), OnOff(choices.ErrorReporting));
        }
    }

    // With licensing on, the current license is the source of truth; with it off,
    // the toggles stand.
    private DiagnosticsChoices Allowed(DiagnosticsSettings? settings) =>
        _licensing.Value.Enabled
            ? new DiagnosticsChoices(
                _license.Current.SendsUsageTelemetry, _license.Current.SendsCrashReports, _license.Current.SendsErrorReports)
            : new DiagnosticsChoices(
                settings?.UsageDiagnosticsEnabled == true,
                settings?.CrashReportingEnabled == true,
                ErrorReporting: false);

    private static string OnOff(bool on) => on ? "on" : "off";
}

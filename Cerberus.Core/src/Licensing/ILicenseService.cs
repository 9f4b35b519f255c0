using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Core.Licensing;

/// <summary>
/// Resident singleton: validates a license once at startup and holds the entitlement so
/// every place that asks "is this pro?" reads the same answer.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Read by every entitlement check, so it is only as fresh as the last apply, activate, clear
    /// or refresh.
    /// </summary>
    LicenseSnapshot Current { get; }

    /// <summary>Validate the stored key, if any, into the current snapshot. Cheap and
    /// offline — the startup path. Leaves everything negative on no key or a failed check.</summary>
    LicenseValidationResult ApplyStoredLicense();

    /// <summary>Record that the user accepted the EULA — unlocks the ACCOUNT tab.</summary>
    Task AcceptTermsAsync();

    /// <summary>Activate a key the user entered. Validates against the platform, falling
    /// back to local listing lookup offline. Never throws; always leaves Current set.</summary>
    Task<LicenseValidationResult> ActivateAsync(string key, string? email = null, CancellationToken ct = default);

    /// <summary>Remove the key and revert to community.</summary>
    Task ClearAsync();

    /// <summary>Set the anonymized usage-telemetry consent. Local only for now — see
    /// <see cref="LicenseSnapshot.UsageTelemetry"/>.</summary>
    Task SetUsageTelemetryAsync(bool enabled);

    /// <summary>Set the anonymized crash-report consent.</summary>
    Task SetCrashReportingAsync(bool enabled);

    /// <summary>Set the opt-in error-telemetry consent. Off by default.</summary>
    Task SetErrorReportingAsync(bool enabled);

    /// <summary>Re-check with the server once a key is on hand. The only place a
    /// subscription lapse or a revocation is seen, since the snapshot is otherwise
    /// restored from disk and trusted for the rest of the process.</summary>
    Task<LicenseValidationResult> RefreshAsync(CancellationToken ct = default);
}

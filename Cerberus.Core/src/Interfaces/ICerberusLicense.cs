/*
 * Read-only view of a loaded license: status flags, expiry, identity, per-name limits and feature
 * switches, version and hardware checks, and a full LicenseInfo snapshot.
 */
using Cerberus.Core.Models;

namespace Cerberus.Core.Interfaces;

public interface ICerberusLicense
{
    bool IsLicensed { get; }
    bool IsExpired { get; }
    bool IsInGracePeriod { get; }
    bool ClockTamperDetected { get; }
    DateTime? ExpiresAt { get; }
    int? DaysUntilExpiry { get; }
    string LicenseType { get; }
    string CustomerName { get; }
    string LicenseId { get; }

    // Limits
    int GetLimit(string limitName);
    /// <summary>
    /// currentCount is the caller's own usage figure, to be tested against the named limit.
    /// </summary>
    bool IsWithinLimit(string limitName, int currentCount);

    // Features
    bool IsFeatureEnabled(string featureName);

    // Version Restriction
    bool IsVersionRestricted { get; }
    bool IsVersionAllowed { get; }

    // Hardware Binding
    bool IsHardwareBound { get; }
    bool IsHardwareMatch { get; }
    string MachineId { get; }

    // Details
    LicenseInfo GetLicenseInfo();
}

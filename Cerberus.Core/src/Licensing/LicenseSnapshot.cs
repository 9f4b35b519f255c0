using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Core.Licensing;

/// <summary>
/// The state of the host's copy of the license at one moment.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseValidationResult Result,
    string? Email,
    DiagnosticsChoices Choices,
    bool DiagnosticsHeld,
    LicenseNotice Notice,
    bool IsResolved)
{
    /// <summary>
    /// Every status other than Valid, including Missing, counts as Community.
    /// </summary>
    public LicenseTier Tier => Result.Status == LicenseStatus.Valid
        ? LicenseTier.Commercial
        : LicenseTier.Community;

    /// <inheritdoc cref="DiagnosticsPolicy.Resolve"/>
    public bool SendsUsageTelemetry => Sends.UsageTelemetry;

    /// <inheritdoc cref="DiagnosticsPolicy.Resolve"/>
    public bool SendsCrashReports => Sends.CrashReporting;

    /// <inheritdoc cref="DiagnosticsPolicy.Resolve"/>
    public bool SendsErrorReports => Sends.ErrorReporting;

    /// <summary>
    /// What the host uploads, per category. Act on this, not on <see cref="Choices"/>.
    /// </summary>
    private DiagnosticsChoices Sends => DiagnosticsPolicy.Resolve(IsResolved && !DiagnosticsHeld, Tier, Choices);

    /// <summary>The state before the host has checked anything.</summary>
    public static LicenseSnapshot Unresolved { get; } = new(
        new LicenseValidationResult(LicenseStatus.Missing, null, LicenseStanding.NewCustomer),
        null,
        DiagnosticsChoices.AllOff,
        true,
        LicenseNotice.None,
        false);
}

// Stand-in for outside code (Mythetech.Platform.Sdk licensing): licence results, notices, product and diagnostics policy.
using System.Globalization;
using System.Reflection;

namespace Mythetech.Platform.Sdk.Licensing;

public enum LicenseStatus { Valid, Invalid, Missing, NeverConfirmed, GraceExpired }

public enum LicenseStanding { NewCustomer, Active, InGrace, PerpetualOutdated }

public enum LicenseTier { Community, Commercial }

public enum LicenseNoticeKind { None, Frozen, Expired, SubscriptionEnded, Entitlement }

/// <summary>The outcome of checking a licence token.</summary>
public sealed record LicenseValidationResult(
    LicenseStatus Status,
    string? Message = null,
    LicenseStanding Standing = LicenseStanding.NewCustomer,
    DateTime? SubscriptionEnd = null);

/// <summary>The product a licence is issued for.</summary>
public sealed class LicenseProduct(
    string productId, string tokenPrefix, string displayName, string feature, DateTime? releaseDate, string communityWarning)
{
    public string ProductId { get; } = productId;
    public string TokenPrefix { get; } = tokenPrefix;
    public string DisplayName { get; } = displayName;
    public string Feature { get; } = feature;
    public DateTime? ReleaseDate { get; } = releaseDate;
    /// <summary>Said once when a host falls back to the Community licence.</summary>
    public string CommunityWarning { get; } = communityWarning;
}

public static class LicenseReleaseDate
{
    /// <summary>
    /// The date in the assembly's <c>[AssemblyMetadata(stampName, "yyyy-MM-dd")]</c> stamp, as UTC; null when the
    /// stamp is absent or unreadable.
    /// </summary>
    public static DateTime? Read(Assembly assembly, string stampName)
    {
        var value = assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == stampName)?.Value;
        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
            ? date
            : null;
    }
}

/// <summary>
/// What the user should be told about the licence: the kind of advisory and, where one applies, the day it runs out.
/// </summary>
public sealed record LicenseNotice(LicenseNoticeKind Kind, DateTime? Since = null, DateTime? Until = null)
{
    /// <summary>How long a commercial licence keeps working after its paid period ends.</summary>
    public static readonly TimeSpan GracePeriod = TimeSpan.FromDays(14);

    public static LicenseNotice None { get; } = new(LicenseNoticeKind.None);

    /// <summary>
    /// Revoked keys lose their entitlement. A valid key in grace or past its subscription (perpetual for this version)
    /// reports the ended subscription; an expired grace period reports Expired; a key never confirmed past its window is
    /// Frozen (inside the window nothing is said yet); a key that does not cover this version reports Entitlement.
    /// </summary>
    public static LicenseNotice For(LicenseValidationResult result, bool revoked)
    {
        if (revoked)
        {
            return new(LicenseNoticeKind.Entitlement);
        }

        var end = result.SubscriptionEnd;
        return (result.Status, result.Standing) switch
        {
            (LicenseStatus.Valid, LicenseStanding.InGrace) => new(LicenseNoticeKind.SubscriptionEnded, end, end + GracePeriod),
            (LicenseStatus.Valid, LicenseStanding.PerpetualOutdated) => new(LicenseNoticeKind.SubscriptionEnded, end),
            (LicenseStatus.GraceExpired, _) => new(LicenseNoticeKind.Expired, end),
            (LicenseStatus.NeverConfirmed, LicenseStanding.InGrace) => None,
            (LicenseStatus.NeverConfirmed, _) => new(LicenseNoticeKind.Frozen, end),
            (LicenseStatus.Invalid, LicenseStanding.PerpetualOutdated) => new(LicenseNoticeKind.Entitlement, end),
            _ => None,
        };
    }

    /// <summary>Identifies the advisory so it is announced once; null for no advisory.</summary>
    public string? Id => Kind == LicenseNoticeKind.None
        ? null
        : $"{Kind}:{(Until ?? Since)?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}".ToLowerInvariant();

    /// <summary>Whole days left until <see cref="Until"/>, counting a started day; 0 when none apply.</summary>
    public int DaysLeft(DateTime utcNow) =>
        Until is { } until && until > utcNow ? (int)Math.Ceiling((until - utcNow).TotalDays) : 0;

    /// <summary>The short warning for the status bar; null when nothing needs attention.</summary>
    public string? StatusText(DateTime utcNow) => Kind switch
    {
        LicenseNoticeKind.SubscriptionEnded when Until is not null => DaysLeft(utcNow) switch
        {
            0 => "License renewal pending",
            1 => "License renewal pending: 1 day left",
            var days => $"License renewal pending: {days} days left",
        },
        LicenseNoticeKind.Expired or LicenseNoticeKind.Entitlement => "Commercial license ended",
        LicenseNoticeKind.Frozen => "License not confirmed",
        _ => null,
    };

    /// <summary>The one-off message for this advisory; null when there is nothing to announce.</summary>
    public string? Announcement(LicenseProduct product) => Kind switch
    {
        LicenseNoticeKind.SubscriptionEnded when Until is { } until =>
            $"Your {product.DisplayName} subscription has ended. Renew by {Day(until)} to keep the Commercial license.",
        LicenseNoticeKind.SubscriptionEnded =>
            $"Your {product.DisplayName} subscription has ended. This version stays licensed; later versions need a renewed subscription.",
        LicenseNoticeKind.Expired => $"Your Commercial license has ended. {product.CommunityWarning}",
        LicenseNoticeKind.Entitlement => $"Your license no longer covers this version of {product.DisplayName}. {product.CommunityWarning}",
        LicenseNoticeKind.Frozen => $"Your license could not be confirmed. {product.CommunityWarning}",
        _ => null,
    };

    private static string Day(DateTime utc) => utc.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
}

/// <summary>What the user has chosen to send, per category.</summary>
public sealed record DiagnosticsChoices(bool UsageTelemetry, bool CrashReporting, bool ErrorReporting)
{
    public static DiagnosticsChoices AllOff { get; } = new(false, false, false);

    public static DiagnosticsChoices AllOn { get; } = new(true, true, true);
}

public static class DiagnosticsPolicy
{
    /// <summary>
    /// What is actually sent: nothing until the licence is resolved; everything on the Community licence (it can't be
    /// turned off); on a Commercial licence only what the user turned on.
    /// </summary>
    public static DiagnosticsChoices Resolve(bool resolved, LicenseTier tier, DiagnosticsChoices choices) =>
        !resolved ? DiagnosticsChoices.AllOff : tier switch
        {
            LicenseTier.Community => DiagnosticsChoices.AllOn,
            _ => choices,
        };
}

/// <summary>Offline check of a licence token.</summary>
public interface ILicenseKeyValidator
{
    LicenseValidationResult Validate(string? token);
}

/// <summary>Asks the licence server about a key.</summary>
public interface ILicenseRefreshService
{
    /// <summary>The server's answer, or null when none came.</summary>
    Task<LicenseRefreshResponse?> RefreshAsync(string key, CancellationToken ct = default);
}

/// <summary>The licence server's answer; Status "no_token" means the key was revoked.</summary>
public sealed record LicenseRefreshResponse(string Status, bool HasNewToken = false, string? Token = null, string? Email = null);

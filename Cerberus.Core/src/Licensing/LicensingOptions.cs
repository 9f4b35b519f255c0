namespace Cerberus.Core.Licensing;

/// <summary>
/// Options bound from the Licensing section of configuration.
/// </summary>
public sealed class LicensingOptions
{
    public const string SectionName = "Licensing";

    /// <summary>
    /// Six hours.
    /// </summary>
    public static readonly TimeSpan DefaultRefreshInterval = TimeSpan.FromHours(6);

    /// <summary>
    /// Whether the licensing feature is on.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// How often the host re-validates the license.
    /// </summary>
    public TimeSpan RefreshInterval { get; set; } = DefaultRefreshInterval;

    /// <summary>
    /// Both default links apply only when configuration leaves these options unset.
    /// </summary>
    public string TermsUrl { get; set; } = "https://www.contoso.example/terms-of-service";

    public string ManageSubscriptionUrl { get; set; } = "https://platform.contoso.example/subscriptions";
}

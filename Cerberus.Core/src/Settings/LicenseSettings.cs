using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Settings;

/// <summary>
/// License state and the usage-consent switches. The fields are [Setting(Hide = true)]
/// so the generic card never shows them itself.
/// </summary>
public class LicenseSettings : SettingsBase
{
    public const string Id = "license";

    public override string SettingsId => Id;
    public override string DisplayName => "License & Privacy";
    public override string Icon => "material-symbols-rounded/verified_user";
    /// <summary>
    /// Placed near the end of the panel, just before anything at int.MaxValue.
    /// </summary>
    public override int Order => int.MaxValue - 1;
    /// <summary>
    /// Stays out of the panel until ShowSection supplies the content type that draws it.
    /// </summary>
    public override bool ShowInPanel => _content != null;
    public override Type? BeginningContent => _content;

    private Type? _content;
    internal void ShowSection(Type content) => _content = content;

    /// <summary>The license key, empty until someone activates with one.</summary>
    [Setting(Hide = true)]
    public string LicenseKey { get; set; } = string.Empty;

    /// <summary>The email that started a trial or activated. Display only.</summary>
    [Setting(Hide = true)]
    public string? LicensedEmail { get; set; }

    /// <summary>Anonymous usage metrics. Null until someone has actually chosen.</summary>
    [Setting(Hide = true)]
    public bool? UsageTelemetryEnabled { get; set; }

    /// <summary>
    /// Null until chosen, like usage telemetry.
    /// </summary>
    [Setting(Hide = true)]
    public bool? CrashReportingEnabled { get; set; }

    [Setting(Hide = true)]
    public bool? ErrorReportingEnabled { get; set; }

    /// <summary>Version of the terms the member accepted, 0 for never.</summary>
    [Setting(Hide = true)]
    public int AcceptedTermsVersion { get; set; }

    /// <summary>
    /// Set together with AcceptedTermsVersion; null while no terms have been accepted.
    /// </summary>
    [Setting(Hide = true)]
    public DateTime? TermsAcceptedDate { get; set; }

    /// <summary>The last billing notice this surface showed, so it is not repeated.</summary>
    [Setting(Hide = true)]
    public string? AnnouncedNotice { get; set; }
}

/*
 * Holds the user's consent choices for usage diagnostics and crash reporting as two settings that
 * both start off, and lets code in the same assembly hide the section from the settings panel.
 */
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Settings;

/// <summary>
/// Consent for anonymous usage diagnostics and crash reporting.
/// </summary>
public class DiagnosticsSettings : SettingsBase
{
    /// <summary>
    /// Starts true, so the section shows in the panel until ShowSection(false) is called.
    /// </summary>
    private bool _shown = true;

    public override string SettingsId => "diagnostics";
    public override string DisplayName => "Privacy";
    public override string Icon => "material-symbols-rounded/shield_person";
    /// <summary>
    /// The largest int, so no other section can have a higher Order.
    /// </summary>
    public override int Order => int.MaxValue;
    public override bool ShowInPanel => _shown;

    internal void ShowSection(bool shown) => _shown = shown;

    /// <summary>
    /// Defaults to false, so it stays off until the user turns it on.
    /// </summary>
    [Setting(
        Label = "Usage Diagnostics",
        Description = "Send logs and agent turn timings to Harborlight Labs to help find and fix problems. Prompts and responses are never sent.",
        Group = "Diagnostics")]
    public bool UsageDiagnosticsEnabled { get; set; }

    [Setting(
        Label = "Crash Reporting",
        Description = "Send a report to Harborlight Labs when Cerberus hits an unhandled error: the error, where in the code it happened, and your Cerberus version and system. Your home folder is removed from paths first.",
        Group = "Diagnostics")]
    public bool CrashReportingEnabled { get; set; }
}

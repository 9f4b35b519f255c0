/*
 * Settings page for landing that holds footer text for pull request bodies and local merge
 * messages.
 */
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Landing;

public class LandingSettings : SettingsBase
{
    public override string SettingsId => "Landing";
    public override string DisplayName => "Landing";
    public override string Icon => "material-symbols-rounded/merge";
    public override int Order => 30;

    /// <summary>
    /// Defaults to empty; LandingText.Body skips a blank or whitespace-only footer and trims it
    /// otherwise.
    /// </summary>
    [Setting(Label = "Pull Request Footer",
        Description = "Added to the end of pull request bodies and local merge messages. " +
                      "Leave empty to add nothing",
        Group = "Text")]
    public string PullRequestFooter { get; set; } = string.Empty;
}

using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.ModelRoles;

/// <summary>The status row, which checks the CLI when the page asks rather than storing what it finds</summary>
public sealed record ClaudeCodeStatusSetting;

/// <summary>The local server status row, which checks when the page asks rather than storing what it
/// finds: a saved address is whatever was last trusted, and the page has to say whether it still
/// answers.</summary>
public sealed record LocalServerStatusSetting;

/// <summary>The API key locations, which read and write the keychain rather than the settings file:
/// the keys are not a setting, and the handler places the values it read back.</summary>
public sealed record ApiKeysSetting;

/// <summary>Which providers Cerberus can run work on, and how each one is reached.</summary>
public class ProviderSettings : SettingsBase
{
    /// <summary>
    /// Also the display name; the stored section is keyed by this text.
    /// </summary>
    public const string Id = "Providers";

    /// <summary>Where a default local server is expected to answer</summary>
    public const string DefaultLocalEndpoint = "http://localhost:11434/v1";

    /// <summary>
    /// Order 15 places this page before the Models page at 25.
    /// </summary>
    public override string SettingsId => Id;
    public override string DisplayName => Id;
    public override string Icon => "material-symbols-rounded/hub";
    public override int Order => 15;

    /// <summary>
    /// Stacked rows with no stored value; the page renders them from live checks.
    /// </summary>
    [Setting(Label = "Status", Description = "Agents and planning run on the Claude CLI, signed in with your Claude login", Group = "Claude Code", Order = 0, Stacked = true)]
    public ClaudeCodeStatusSetting ClaudeCodeStatus { get; set; } = new();

    /// <summary>
    /// Empty or whitespace means no override, and the CLI is then located automatically.
    /// </summary>
    [Setting(Label = "CLI Path Override", Description = "Full path to the claude executable. Leave empty to have Cerberus find it.", Group = "Claude Code", Order = 1)]
    public string CliPathOverride { get; set; } = string.Empty;

    [Setting(Label = "API Keys", Description = "Kept in your system keychain, never in Cerberus's settings", Group = "API Keys", Order = 0, Stacked = true)]
    public ApiKeysSetting ApiKeys { get; set; } = new();

    /// <summary>
    /// Only an absolute http or https address is used; anything else falls back to the library's
    /// local default.
    /// </summary>
    [Setting(Label = "Local Model Endpoint", Description = "OpenAI compatible address of a local model server, such as Ollama", Group = "Local Models", Order = 0)]
    public string LocalEndpoint { get; set; } = DefaultLocalEndpoint;

    [Setting(Label = "Status", Description = "Whether a server answers at the saved endpoint", Group = "Local Models", Order = 1, Stacked = true)]
    public LocalServerStatusSetting LocalServerStatus { get; set; } = new();
}

/*
 * Holds the user-editable defaults for new agents (permission mode, model chain, effort and
 * auto-approved shell commands) as plain strings, and turns them into typed values only when a Get
 * method is called. The model chain is stored as text, and GetAgentChain falls back to the
 * built-in chain when that text yields no models.
 */
using Cerberus.Core.ModelRoles;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.Settings;


namespace Cerberus.Core.Agents;


public class AgentSettings : SettingsBase
{
    /// <summary>
    /// The migration hook loads the saved blob by this id, so changing it would orphan existing
    /// saved settings.
    /// </summary>
    public override string SettingsId => "ClaudeCode";
    public override string DisplayName => "Agents";
    public override string Icon => "material-symbols-rounded/smart_toy";
    public override int Order => 20;

    /// <summary>
    /// The stored value is a display name from Options, and GetDefaultPermissionMode converts it
    /// back to a mode.
    /// </summary>
    [Setting(
        Label = "Default Permission Mode",
        Description = "Permission mode new agents start in. Each agent can be switched while it runs.",
        Group = "General",
        Order = 0,
        Options = "Ask for edits,Edit automatically,Plan,Auto")]
    public string DefaultPermissionMode { get; set; } = "Edit automatically";

    /// <summary>
    /// The default chain a new agent's setup modal is pre-filled with. A chain rather than one model
    /// so an agent whose provider is not ready falls through to one whose is.
    /// </summary>
    public static readonly AgentModelChain DefaultAgentChain = AgentModelChain.Of(AgentModels.ClaudeCode.Default);

    /// <summary>
    /// The default is the text form of DefaultAgentChain. At startup the migration hook replaces it
    /// when an older saved blob has a single Model but no Models.
    /// </summary>
    [Setting(
        Label = "Agent Models",
        Description = "Tried in order when an agent starts; a model that cannot run is skipped. "
                    + "A task can pin its own. Claude Code uses your Claude login and needs no key",
        Group = "General",
        Order = 1)]
    public ModelChainSetting Models { get; set; } = ChainOf([.. DefaultAgentChain.Models]);

    [Setting(
        Label = "Effort",
        Description = "How hard new agents think, where the model supports it. A task can set its own.",
        Group = "General",
        Order = 2,
        Options = "Model default,Low,Medium,High,Extra high,Max")]
    public string Effort { get; set; } = "Model default";

    [Setting(
        Label = "Auto-Approve Patterns",
        Description = "Shell command patterns to run without asking, one per line. A pattern matches when every clause of the command starts with it.",
        Group = "Permissions",
        Order = 0)]
    public string AutoApprovePatterns { get; set; } = DefaultAutoApprovePatterns;

    /// <summary>
    /// Newline-separated, matching the one-pattern-per-line format of AutoApprovePatterns.
    /// </summary>
    public const string DefaultAutoApprovePatterns = "git status\ngit diff\ngit log\ndotnet build\ndotnet test\nls\ncat";

    public AgentPermissionMode GetDefaultPermissionMode() => AgentPermissionModeExtensions.FromDisplayName(DefaultPermissionMode);

    public static ModelChainSetting ChainOf(params AgentModel[] models) => new(ModelChainText.Format(models));

    /// <summary>The saved chain, or <see cref="DefaultAgentChain"/> when none resolves.</summary>
    public AgentModelChain GetAgentChain()
    {
        IReadOnlyList<AgentModel> parsed = ModelChainText.Parse(Models?.Text);
        // The property pattern rejects both a null result and an empty list, so blank or
        // unparsable text yields DefaultAgentChain.
        return parsed is { Count: > 0 } ? new AgentModelChain(parsed) : DefaultAgentChain;
    }

    /// <summary>The saved effort, or <see langword="null"/> for the model default.</summary>
    public AgentEffort? GetEffort() => EffortText.Parse(Effort);
}

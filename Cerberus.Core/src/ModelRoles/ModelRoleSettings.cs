using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.ModelRoles;

/// <summary>The chain's setting, written as text: a record with a collection property fails at
/// registration because the generated editor's section constructor is missing. Lines of
/// provider:id, in the order Cerberus tries them; a model that cannot run is skipped.</summary>
public sealed record ModelChainSetting(string Text);

/// <summary>What runs Cerberus's own work, as opposed to the code agents it is given: the reviews a
/// task goes through before it lands.</summary>
public class ModelRoleSettings : SettingsBase
{
    /// <summary>
    /// Doubles as the display name, so renaming it changes both the stored section and the page
    /// title.
    /// </summary>
    public const string Id = "Models";

    public override string SettingsId => Id;
    public override string DisplayName => Id;
    public override string Icon => "material-symbols-rounded/neurology";
    public override int Order => 25;

    /// <summary>The default chain: Claude Code first, because it is the agent Cerberus drives and
    /// signs in to; then the two API models.</summary>
    public static readonly AgentModelChain DefaultReviewChain = AgentModelChain.Of(
        AgentModels.ClaudeCode.Default,
        AgentModels.Anthropic.Sonnet5,
        AgentModels.OpenAI.Gpt6Sol);

    /// <summary>The chain a review runs against, from the chain box. Lines that name nothing known
    /// are left out; an empty result means the default chain runs.</summary>
    public AgentModelChain GetReviewChain()
    {
        // A null setting reads as empty text, and an empty parse falls back to the default chain
        // rather than running nothing.
        var models = ModelChainText.Parse(ReviewChain?.Text);
        return models is { Count: > 0 } ? new AgentModelChain(models) : DefaultReviewChain;
    }

    /// <summary>The effort a review's models are asked for, or null for a model's own default.</summary>
    public AgentEffort? GetReviewEffort() => EffortText.Parse(ReviewEffort);

    /// <summary>
    /// Order -1 keeps the on/off switch above the chain and effort rows in the Review group.
    /// </summary>
    [Setting(Label = "Review Finished Tasks", Description = "A review model reads each finished task after its checks pass and can send it back before it lands", Group = "Review", Order = -1)]
    public bool ReviewFinishedTasks { get; set; } = true;

    /// <summary>
    /// The default text is the default chain formatted, so an untouched box parses back to that
    /// chain.
    /// </summary>
    [Setting(Label = "Review Models", Description = "Tried in order when Cerberus reviews work; a model that cannot run is skipped. Claude Code uses your Claude login and needs no key", Group = "Review", Order = 0)]
    public ModelChainSetting ReviewChain { get; set; } = new(ModelChainText.Format(DefaultReviewChain.Models));

    /// <summary>
    /// "Model default" is the option that leaves the effort unset; the other labels must stay
    /// readable by EffortText.Parse.
    /// </summary>
    [Setting(Label = "Review Effort", Description = "How hard review models think, where the model supports it", Group = "Review", Order = 1, Options = "Model default,Low,Medium,High,Extra high,Max")]
    public string ReviewEffort { get; set; } = "Model default";
}

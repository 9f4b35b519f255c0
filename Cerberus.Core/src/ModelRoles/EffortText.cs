using Mythetech.Agents.Models;

namespace Cerberus.Core.ModelRoles;

/// <summary>
/// Effort as the settings dropdowns show it: the word the user reads, and that word back as the value.
/// </summary>
public static class EffortText
{
    /// <summary>
    /// The option that lets the model decide, and the empty option in every dropdown. The effort a model
    /// uses by default is not one Cerberus knows, so leaving the choice to it keeps the setting stable as
    /// models change.
    /// </summary>
    public const string ModelDefault = "Model default";

    /// <summary>
    /// The dropdown's options, from the least to the most.
    /// </summary>
    public const string Options = ModelDefault + ",Low,Medium,High,Extra high,Max";

    /// <summary>
    /// The word for an effort level; <paramref name="effort"/> without a value means the model default.
    /// </summary>
    public static string Format(AgentEffort? effort) => effort switch
    {
        AgentEffort.Low => nameof(AgentEffort.Low),
        AgentEffort.Medium => nameof(AgentEffort.Medium),
        AgentEffort.High => nameof(AgentEffort.High),
        AgentEffort.XHigh => "Extra high",
        AgentEffort.Max => nameof(AgentEffort.Max),
        _ => ModelDefault,
    };

    /// <summary>
    /// The effort a dropdown option stands for; the model default and unrecognized text both mean none, so
    /// a setting saved by a later version that added a level reads as the model default here rather than
    /// throwing. Exact words, not <see cref="Enum.TryParse"/>: that accepts digits and underscores too, and
    /// a value nobody can see how to set is one nobody can say they set.
    /// </summary>
    public static AgentEffort? Parse(string? text) => text switch
    {
        "Low" => AgentEffort.Low,
        "Medium" => AgentEffort.Medium,
        "High" => AgentEffort.High,
        "Extra high" => AgentEffort.XHigh,
        "Max" => AgentEffort.Max,
        _ => null,
    };
}

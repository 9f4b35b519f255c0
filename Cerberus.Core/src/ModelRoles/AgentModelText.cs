using Mythetech.Agents.Models;

namespace Cerberus.Core.ModelRoles;

/// <summary>
/// How an agent model is shown to the user: by name and where it runs.
/// </summary>
public static class AgentModelText
{
    /// <summary>
    /// The word for the agent a model runs through, as the user knows it.
    /// </summary>
    public static string ProviderName(AgentModelProvider provider) => provider switch
    {
        AgentModelProvider.ClaudeCode => "Claude Code",
        AgentModelProvider.OpenAI => "OpenAI",
        AgentModelProvider.Anthropic => "Anthropic",
        _ => "Local",
    };

    /// <summary>
    /// The model's name and where it runs, for a sentence about something that already happened: that a
    /// task ran, or that the chain skipped a model.
    /// </summary>
    public static string WithProvider(AgentModel model) => $"{model.DisplayName} ({ProviderName(model.Provider)})";

    /// <summary>
    /// The model that actually answered, and every model the chain skipped on the way. <c>null</c> when the
    /// chain skipped nothing.
    /// </summary>
    public static string? LaunchNote(AgentModel model, IReadOnlyList<AgentModelAttempt> skipped)
    {
        // An empty skip list gives null rather than the bare "Running on" line, so callers show a
        // note only when a fallback happened.
        if (skipped.Count == 0)
        {
            return null;
        }

        // Example: "Running on A (Codex). B (OpenAI) was skipped: timeout" for one skipped model
        // B.
        return "Running on " + WithProvider(model) + "." +
               string.Concat(skipped.Select(skip => " " + WithProvider(skip.Model) + " was skipped: " + skip.Message));
    }
}

// Stand-in for outside code (Mythetech.Agents models): the model catalogue, chains and the resolver's contract.
namespace Mythetech.Agents.Models;

public enum AgentEffort { Low, Medium, High, XHigh, Max }

/// <summary>Where a model runs. ClaudeCode is the default (0): the CLI the program drives.</summary>
public enum AgentModelProvider { ClaudeCode, Anthropic, OpenAI, Local }

/// <param name="EffortLevels">The effort levels the model takes; null when unknown, empty when it takes none.</param>
public sealed record AgentModel(string Id, string DisplayName, AgentModelProvider Provider,
    IReadOnlyCollection<AgentEffort>? EffortLevels = null);

public static class AgentModels
{
    private static AgentEffort[] AllEfforts => Enum.GetValues<AgentEffort>();

    public static class ClaudeCode
    {
        /// <summary>Whatever model the CLI itself defaults to.</summary>
        public static readonly AgentModel Default = new("default", "Default", AgentModelProvider.ClaudeCode, AllEfforts);
        public static readonly AgentModel Opus = new("opus", "Opus", AgentModelProvider.ClaudeCode, AllEfforts);
        public static readonly AgentModel Sonnet = new("sonnet", "Sonnet", AgentModelProvider.ClaudeCode, AllEfforts);
        public static readonly AgentModel Haiku = new("haiku", "Haiku", AgentModelProvider.ClaudeCode, []);
    }

    public static class Anthropic
    {
        public static readonly AgentModel Sonnet5 = new("claude-sonnet-5", "Claude Sonnet 5", AgentModelProvider.Anthropic, []);
    }

    public static class OpenAI
    {
        public static readonly AgentModel Gpt6Sol = new("gpt-6-sol", "GPT-6 Sol", AgentModelProvider.OpenAI, []);
    }

    /// <summary>The catalogue; local models are not in it, since they come from the local server.</summary>
    public static IReadOnlyList<AgentModel> All => _all ??=
    [
        ClaudeCode.Default, ClaudeCode.Opus, ClaudeCode.Sonnet, ClaudeCode.Haiku, Anthropic.Sonnet5, OpenAI.Gpt6Sol,
    ];
    private static IReadOnlyList<AgentModel>? _all;

    public static AgentModel? Find(AgentModelProvider provider, string id) =>
        All.FirstOrDefault(m => m.Provider == provider && string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>The catalogue entry, or a model of that id for the provider when the catalogue has none (e.g. local models).</summary>
    public static AgentModel Resolve(AgentModelProvider provider, string id) =>
        Find(provider, id) ?? new AgentModel(id, id, provider, provider == AgentModelProvider.ClaudeCode ? AllEfforts : null);

    public static AgentModel DefaultFor(AgentModelProvider provider) =>
        All.FirstOrDefault(m => m.Provider == provider) ?? Resolve(provider, "llama3.2");
}

/// <summary>Models tried in order; the first that can run is used.</summary>
public sealed record AgentModelChain(IReadOnlyList<AgentModel> Models)
{
    public static AgentModelChain Of(params AgentModel[] models) => new(models);
}

/// <summary>A model the chain passed over, and why.</summary>
public sealed record AgentModelAttempt(AgentModel Model, string Message);

public sealed record AgentModelResolution(AgentModel? Model, IReadOnlyList<AgentModelAttempt> Skipped);

public interface IAgentModelResolver
{
    /// <summary>The first model of the chain that can run here, with the ones skipped before it.</summary>
    Task<AgentModelResolution> ResolveAsync(AgentModelChain chain, CancellationToken cancellationToken = default);
}

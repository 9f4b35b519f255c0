// Stand-in for outside code (Mythetech.Agents models): picks the first model of a chain that can run here.
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Mythetech.Agents.Models;

internal sealed class AgentModelResolver(IAgentProviderConfiguration configuration, IClaudeCliStatusProvider cli, ILocalModelDiscovery local)
    : IAgentModelResolver
{
    public async Task<AgentModelResolution> ResolveAsync(AgentModelChain chain, CancellationToken cancellationToken = default)
    {
        var skipped = new List<AgentModelAttempt>();
        foreach (var model in chain.Models)
        {
            if (await WhyNotAsync(model, cancellationToken) is not { } why)
                return new AgentModelResolution(model, skipped);
            skipped.Add(new AgentModelAttempt(model, why));
        }
        return new AgentModelResolution(null, skipped);
    }

    /// <summary>Null when the model can run: Claude Code found and logged in, an API key set, or the local server listing the model.</summary>
    public async Task<string?> WhyNotAsync(AgentModel model, CancellationToken ct)
    {
        switch (model.Provider)
        {
            case AgentModelProvider.ClaudeCode:
                var status = await cli.GetStatusAsync(await configuration.GetClaudeCliPathAsync(ct), ct);
                return status.Ready ? null : status.Installed ? "Claude Code is not logged in." : "Claude Code was not found.";
            case AgentModelProvider.Local:
                var endpoint = await configuration.GetLocalEndpointAsync(ct);
                var models = await local.ListAsync(ct);
                if (models.Count == 0)
                    return $"No local server answered at {endpoint}.";
                return models.Any(m => m.Id == model.Id || m.Id.StartsWith(model.Id + ":", StringComparison.Ordinal))
                    ? null
                    : $"The local server at {endpoint} has no model named {model.Id}.";
            default:
                return string.IsNullOrWhiteSpace(await configuration.GetApiKeyAsync(model.Provider, ct))
                    ? $"No {model.Provider} API key is set."
                    : null;
        }
    }
}

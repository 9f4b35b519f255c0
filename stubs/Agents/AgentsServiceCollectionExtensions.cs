// Stand-in for outside code (Mythetech.Agents): registers the agent library's services.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Models;
using Mythetech.Agents.OneShot;
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Mythetech.Agents;

public static class AgentsServiceCollectionExtensions
{
    /// <summary>
    /// The conversation factory, one-shot runner, model resolver, local model discovery, CLI status probe and transcript
    /// reader. The host registers <see cref="IAgentProviderConfiguration"/> and, optionally, an
    /// <see cref="Approvals.IAgentToolApprovalEvaluator"/> (without one every shell command is asked about).
    /// </summary>
    public static IServiceCollection AddMythetechAgents(this IServiceCollection services)
    {
        services.TryAddSingleton(_ => new LocalChatClient(new HttpClient { Timeout = Timeout.InfiniteTimeSpan }));
        services.TryAddSingleton<ILocalModelDiscovery, LocalModelDiscovery>();
        services.TryAddSingleton<IClaudeCliStatusProvider, ClaudeCliStatusProvider>();
        services.TryAddSingleton<ClaudeTranscriptReader>();
        services.TryAddSingleton<AgentModelResolver>();
        services.TryAddSingleton<IAgentModelResolver>(sp => sp.GetRequiredService<AgentModelResolver>());
        services.TryAddSingleton<IAgentOneShot, AgentOneShot>();
        services.TryAddSingleton<IAgentConversationFactory, AgentConversationFactory>();
        return services;
    }
}

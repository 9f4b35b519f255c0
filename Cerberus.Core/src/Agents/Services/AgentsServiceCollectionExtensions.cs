using Cerberus.Core.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Agents;
using Mythetech.Agents.Approvals;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Agents.Services;

public static class CerberusAgentsServiceCollectionExtensions
{
    /// <summary>
    /// The agent runtime on the agent library, and the checks that say whether an agent can run.
    /// Program.cs forwards IClaudeCliState and IAgentReadiness to the concrete classes registered
    /// here.
    /// </summary>
    public static IServiceCollection AddAgentsServices(this IServiceCollection services)
    {
        services.AddMythetechAgents();
        services.AddSingleton<IAgentRuntime, AgentRuntime>();
        services.AddSingleton<IAgentHistoryReader, ClaudeCodeHistoryReader>();
        services.AddSingleton<IAgentTranscriptStore, AgentTranscriptRepository>();
        services.AddSingleton<IAgentToolApprovalEvaluator, SettingsAwareToolApprovalEvaluator>();
        services.AddConsumer<AgentReadiness>();
        services.AddConsumer<ClaudeCliState>();
        services.AddAsyncInitializationHook<AgentChainMigrationHook>();
        services.AddAsyncInitializationHook<AgentReadinessCheckHook>();
        services.AddAsyncInitializationHook<ClaudeCliCheckHook>();
        return services;
    }
}

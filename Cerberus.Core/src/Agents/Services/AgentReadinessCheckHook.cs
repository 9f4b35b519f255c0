using Mythetech.Framework.Infrastructure.Initialization;

namespace Cerberus.Core.Agents.Services;

/// <summary>
/// Checks at startup whether the configured chain can launch, so readiness is known before the first turn.
/// </summary>
sealed internal class AgentReadinessCheckHook : IAsyncInitializationHook
{
    readonly IAgentReadiness _readiness;

    public AgentReadinessCheckHook(IAgentReadiness readiness) => _readiness = readiness;

    /// <summary>
    /// Position among startup hooks; lower orders run first.
    /// </summary>
    public int Order => 710;

    public string Name => "Agent readiness";

    /// <summary>
    /// The result is kept for later turns, and a refusal is not raised here.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
        => await _readiness.CheckAsync(cancellationToken);
}

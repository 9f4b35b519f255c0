using Cerberus.Core.Licensing;

namespace Cerberus.Core.Agents;

/// <summary>
/// Thrown when a run would exceed the <see cref="LicenseTier.MaxConcurrentAgents"/>
/// the active license allows.
/// </summary>
public sealed class AgentLimitReachedException : InvalidOperationException
{
    /// <summary>The concurrency limit that was hit.</summary>
    public int Limit { get; }

    public AgentLimitReachedException(int limit) : base(Describe(limit)) => Limit = limit;

    /// <summary>
    /// Singular wording when the limit is one, so the message reads "1 agent is" rather than "1
    /// agents are".
    /// </summary>
    private static string Describe(int limit) =>
        (limit == 1 ? "1 agent is" : $"{limit} agents are")
        + " already running, which is the most this license runs at once. Stop one, or wait for one to finish.";
}

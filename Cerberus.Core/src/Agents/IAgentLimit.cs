namespace Cerberus.Core.Agents;

/// <summary>
/// The configured concurrency limit on agents, owned by whichever subsystem the project uses.
/// </summary>
public interface IAgentLimit
{
    /// <summary>
    /// How many agents may be at work at once, or <c>null</c> when unbounded. This is where the
    /// limit is read for enforcement; the Settings screen reads it back as an override over the
    /// project's own value.
    /// </summary>
    int? ConcurrentAgents { get; }
}

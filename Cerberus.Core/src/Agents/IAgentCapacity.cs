namespace Cerberus.Core.Agents;

/// <summary>
/// How many agents are at work against the project's concurrency limit.
/// </summary>
/// <remarks>
/// Counted here rather than handed in, because the two callers of the limit disagree about
/// whether a session is working.
/// </remarks>
public interface IAgentCapacity
{
    /// <summary>Configured limit, or <c>null</c> when it is unbounded.</summary>
    int? Limit { get; }

    /// <summary>Agents currently working.</summary>
    int Working { get; }

    /// <summary>Slots left against <see cref="Limit"/>.</summary>
    int Free { get; }
}

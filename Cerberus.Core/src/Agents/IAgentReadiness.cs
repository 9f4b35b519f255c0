using Mythetech.Agents.Models;

namespace Cerberus.Core.Agents;

/// <summary>
/// Whether a coding model is ready to run: Claude Code is installed and logged in.
/// </summary>
/// <remarks>
/// A ready-made port for view-models, so Cerberus.Uno depends on an abstraction rather than the
/// Cerberus.Core implementation - the same boundary <see cref="ISettingsProvider"/> draws.
/// </remarks>
public interface IAgentReadiness
{
    /// <summary>
    /// <c>true</c> when it can run, <c>false</c> when it cannot, <c>null</c> until first checked -
    /// because "I do not know" and "no" want different disablement, and a shell that guesses leaves
    /// the agent dead until a restart.
    /// </summary>
    bool? CanRun { get; }

    /// <summary>
    /// Raised when CanRun may have changed, for example after a re-check.
    /// </summary>
    event Func<Task>? ReadinessChanged;

    /// <summary>Check and return the reason with it - it can be "logged out", a guidance step.</summary>
    Task<AgentModelResolution> CheckAsync(CancellationToken ct = default);

    /// <summary>The model a new agent uses right now, falling back to the list's first.</summary>
    Task<AgentModelChoice> ResolveAsync(CancellationToken ct = default);

    /// <summary>
    /// Throws <see cref="InvalidOperationException"/> unless it can run: the same refusal
    /// <see cref="ResolveAsync"/> throws.
    /// </summary>
    Task EnsureCanRunAsync(CancellationToken ct = default);
}

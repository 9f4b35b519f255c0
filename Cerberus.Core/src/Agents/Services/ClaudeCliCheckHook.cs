using Mythetech.Framework.Infrastructure.Initialization;

namespace Cerberus.Core.Agents.Services;

/// <summary>
/// Probes the CLI at startup rather than on first use, so a missing or logged-out Claude surfaces
/// before the user has typed a word.
/// </summary>
/// <remarks>
/// A hook of its own rather than a step of <see cref="AgentRuntimeStartupHook"/>:
/// each hook is its own failure unit and this one must not take recovery down with it.
/// </remarks>
internal sealed class ClaudeCliCheckHook(IClaudeCliState state) : IAsyncInitializationHook
{
    /// <summary>
    /// Sets where this hook runs among the startup hooks.
    /// </summary>
    public int Order => 700;

    public string Name => "Claude Code";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Skips the probe if a settings change has already checked the CLI before this hook ran.
        if (state.Status is null)
        {
            await state.CheckAsync(cancellationToken);
        }
    }
}

using Cerberus.Core.Agents;
using Cerberus.Core.ModelRoles.Events;
using Cerberus.Core.Tasks;
using Mythetech.Agents;
using Mythetech.Agents.Models;
using Mythetech.Agents.OneShot;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.ModelRoles.Services;

internal sealed class ModelRoleResolver(
    ISettingsProvider settings,
    IAgentOneShot oneShot,
    IAgentReadiness readiness) : IModelRoles
{
    public async Task<AgentLaunchModel> ForAgentAsync(CerberusTask? task, CancellationToken ct = default)
    {
        // The task's own effort outranks the agent setting; both may be null.
        var effort = task?.Effort ?? settings.GetSettings<AgentSettings>()?.GetEffort();

        // A task that was already given a model under this role stays with it: re-running a failed
        // dispatch must not resolve to a different intelligence level than the first try, or the
        // audit trail can no longer say what did the work.
        if (task?.GetPinnedModel() is { } pinned)
        {
            return new AgentLaunchModel(pinned, EffortFor(pinned, effort));
        }

        // Unpinned runs take the first ready model, and the note records any models skipped before
        // it.
        var choice = await readiness.ResolveAsync(ct);
        return new AgentLaunchModel(choice.Model, EffortFor(choice.Model, effort), AgentModelText.LaunchNote(choice.Model, choice.Skipped));
    }

    /// <summary>The chain a role's work is tried against: the preferences box, or the default chain
    /// when the box names nothing known. One chain until there are two settings that differ.</summary>
    public AgentModelChain ChainFor(ModelRole role) =>
        settings.GetSettings<ModelRoleSettings>()?.GetReviewChain() ?? ModelRoleSettings.DefaultReviewChain;

    public Task<AgentChainResult<T>> RunAsync<T>(ModelRole role, AgentOneShotRequest<T> request, CancellationToken ct = default)
    {
        // Effort is read fresh per run, so a preferences change applies to the next review.
        var roles = settings.GetSettings<ModelRoleSettings>();
        // An effort set on the request wins; the review setting only fills in a missing one.
        var asked = request with
        {
            Request = request.Request with { Effort = request.Request.Effort ?? roles?.GetReviewEffort() }
        };

        // Every role currently gets the one review chain.
        return oneShot.RunAsync(ChainFor(role), asked, ct);
    }

    /// <summary>The effort a launched agent is given: only a Claude Code run takes one, and not when
    /// its model says it has no effort levels at all; otherwise the effort is left out rather than sent.</summary>
    internal static AgentEffort? EffortFor(AgentModel model, AgentEffort? effort) =>
        model.Provider == AgentModelProvider.ClaudeCode && model.EffortLevels is not { Count: 0 }
            ? effort
            : null;
}

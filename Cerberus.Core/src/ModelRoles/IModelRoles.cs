using Cerberus.Core.Tasks;
using Mythetech.Agents.Models;
using Mythetech.Agents.OneShot;

namespace Cerberus.Core.ModelRoles;

/// <summary>
/// The roles a one-shot call can play, named for what they are used for rather than
/// which model serves them. Which model that is lives in workspace settings, so
/// "change the reviewer" is an edit to a file; naming the model here would turn a
/// configuration change into a code change.
/// </summary>
public enum ModelRole
{
    /// <summary>
    /// A role names a use, not a model; adding one means giving it a chain in ChainFor.
    /// </summary>
    Review,
}

/// <summary>
/// Resolves the model roles into launchable agent configurations.
///
/// "Which model do you want this task to run?" has one answer — the model the
/// task's agent runs on — with the workspace default filling in where a task does
/// not choose. Effort is optional only on the same terms the interactive dispatch
/// card treats it: blank means the provider's own default.
///
/// Base URLs are taken from the launch model's provider rather than stored beside an
/// agent's credentials, so changing a provider never strands a key against the wrong
/// endpoint.
/// </summary>
public interface IModelRoles
{
    /// <summary>
    /// The model configuration a task runs on, with the factory's credential gate
    /// applied: an agent with no key configured falls back to the local terminal rather
    /// than starting with an empty environment variable.
    /// </summary>
    Task<AgentLaunchModel> ForAgentAsync(CerberusTask task, CancellationToken ct = default);

    /// <summary>
    /// The fallback chain a model role runs under. Named roles are the only legal one
    /// per the product spec — callers do not choose their route with a config flag, so
    /// changing this is a code change by design, not a gap in the configuration.
    /// </summary>
    AgentModelChain ChainFor(ModelRole role);

    /// <summary>
    /// Runs a one-shot call for a model role under the role's fallback chain. Callers
    /// own prompt and output parsing; this owns execution and route observability.
    /// </summary>
    Task<AgentChainResult<T>> RunAsync<T>(ModelRole role, AgentOneShotRequest<T> request, CancellationToken ct = default);
}

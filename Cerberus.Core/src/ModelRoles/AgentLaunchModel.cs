using Mythetech.Agents.Models;

namespace Cerberus.Core.ModelRoles;

/// <summary>What an agent's run is pinned to. The Note travels with the pin, because settling
/// an alias into a version and still saying so is the whole max-intelligence rule: the version is
/// shown to the user, never invented for them.</summary>
public sealed record AgentLaunchModel(AgentModel Model, AgentEffort? Effort, string? Note = null);

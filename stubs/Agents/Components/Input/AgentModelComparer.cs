// Stand-in for outside code (Mythetech.Agents components): models are the same choice when provider and id match.
using Mythetech.Agents.Models;

namespace Mythetech.Agents.Components.Input;

internal sealed class AgentModelComparer : IEqualityComparer<AgentModel>
{
    public static readonly AgentModelComparer Instance = new();

    public bool Equals(AgentModel? x, AgentModel? y) =>
        x is null ? y is null : y is not null && x.Provider == y.Provider && string.Equals(x.Id, y.Id, StringComparison.OrdinalIgnoreCase);

    public int GetHashCode(AgentModel model) => HashCode.Combine(model.Provider, model.Id.ToLowerInvariant());
}

namespace Cerberus.Core.Runs;

using System.Linq;
using Mythetech.Agents.Models;
using Cerberus.Core.ModelRoles;

/// <summary>
/// Turns a model named in text into the model it names.
/// A bare identifier is one of the known Claude models; a
/// <c>provider:model</c> reference is parsed as given, whatever it names;
/// and a bare custom model's identifier is answered from the chain it belongs
/// to, because the chain is the only place such a model exists.
/// </summary>
public static class RunModelArgument
{
    /// <summary>
    /// The model the text names within the given chain, or <c>null</c> when
    /// it names one that does not exist.
    /// </summary>
    public static AgentModel? Resolve(string text, AgentModelChain chain)
    {
        // Trimmed first so surrounding spaces neither hide a colon match nor break an identifier
        // match.
        var trimmed = text.Trim();
        if (trimmed.Contains(':'))
        {
            // Any colon marks a provider reference; it is never looked up among Claude models or
            // the chain. An empty parse yields null.
            return ModelChainText.Parse(trimmed).FirstOrDefault();
        }

        // Known Anthropic models win over a chain model sharing the same identifier.
        return AgentModels.All.FirstOrDefault(
                   m => m.Provider == AgentModelProvider.Anthropic && m.Id == trimmed)
               ?? chain.Models.FirstOrDefault(m => m.Id == trimmed);
    }
}

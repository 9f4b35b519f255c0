using Mythetech.Agents.Models;

namespace Cerberus.Core.ModelRoles;

/// <summary>Model chains as lines of provider:id, both for the preferences box and the setting.</summary>
public static class ModelChainText
{
    /// <summary>
    /// One line per model, in chain order, so Parse reads back the same chain; an empty list gives
    /// an empty string.
    /// </summary>
    public static string Format(IEnumerable<AgentModel> models) =>
        string.Join('\n', models.Select(m => $"{m.Provider}:{m.Id}"));

    /// <summary>The models a chain box says. Lines that name nothing known are left out; a line that
    /// names a provider is read against that provider's settled catalog, so a stored version is kept
    /// just as it was stored.</summary>
    public static IReadOnlyList<AgentModel> Parse(string? text) =>
        (text ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseLine)
            .OfType<AgentModel>()
            .ToList();

    /// <summary>
    /// Null means the line is dropped: no colon, nothing before or after it, or a provider name
    /// that is not an exact, defined member.
    /// </summary>
    private static AgentModel? ParseLine(string line)
    {
        var separator = line.IndexOf(':');
        if (separator <= 0 || separator == line.Length - 1
            || !Enum.TryParse(line[..separator], ignoreCase: false, out AgentModelProvider provider)
            || !Enum.IsDefined(provider))
        {
            return null;
        }

        // Everything after the first colon is the id, so an id may itself contain colons.
        var id = line[(separator + 1)..];
        // A local model id is taken as given, since local servers carry no fixed catalog; other
        // providers must name a catalog entry.
        return provider == AgentModelProvider.Local
            ? AgentModels.Resolve(provider, id)
            : AgentModels.Find(provider, id);
    }
}

using Cerberus.Core.Workspaces;

namespace Cerberus.Core.Sessions;

public static class SessionRepoNames
{
    public static IReadOnlyList<string> Of(
        Session session,
        IEnumerable<WorkspaceProject> repos)
    {
        // ToDictionary throws if two repos share an Id.
        var byId = repos.ToDictionary(repo => repo.Id);
        return
        [
            .. session.Repos
                .Select(entry => byId.GetValueOrDefault(entry.ProjectId)?.Name)
                .OfType<string>(),
        ];
    }

    /// <summary>The repo's name for one repo, or how many repos for several. Null for none.</summary>
    public static string? Label(IReadOnlyList<string> names) => names.Count switch
    {
        0 => null,
        1 => names[0],
        _ => $"{names.Count} repos",
    };
}

using System.Globalization;
using Cerberus.Core.Common;
using Cerberus.Core.Workspaces;

namespace Cerberus.Core.Storage;

public sealed class StoragePaths
{
    public StoragePaths(StorageOptions options)
    {
        Root = options.Root;
    }

    public string Root { get; }

    public string WorkspaceFolder(Workspace workspace)
        => Path.Combine(Root, "workspaces", workspace.FolderName);

    public string PlansFolder(Workspace workspace)
        => Path.Combine(WorkspaceFolder(workspace), "plans");

    /// <summary>
    /// Tasks are kept per repository inside the workspace folder, as
    /// workspaces/{workspace}/repos/{repo}/tasks.
    /// </summary>
    public string TasksFolder(Workspace workspace, WorkspaceProject repo)
        => Path.Combine(WorkspaceFolder(workspace), "repos", repo.FolderName, "tasks");

    /// <summary>
    /// Worktrees sit outside the workspace folder, under worktrees/{workspace}/{repo}, apart from
    /// task and plan files.
    /// </summary>
    public string RepoWorktreesFolder(Workspace workspace, WorkspaceProject repo)
        => Path.Combine(Root, "worktrees", workspace.FolderName, repo.FolderName);

    public string TaskWorktree(Workspace workspace, WorkspaceProject repo, string sessionSlug, string taskSlug)
        => Path.Combine(RepoWorktreesFolder(workspace, repo), sessionSlug, taskSlug);

    /// <summary>
    /// The leading underscore keeps the session and standalone folders apart from names produced by
    /// Slug.From, if slugs never start with one.
    /// </summary>
    public string SessionWorktree(Workspace workspace, WorkspaceProject repo, string sessionSlug)
        => Path.Combine(RepoWorktreesFolder(workspace, repo), sessionSlug, SessionFolder);

    public string StandaloneWorktree(Workspace workspace, WorkspaceProject repo, string nameSlug)
        => Path.Combine(RepoWorktreesFolder(workspace, repo), StandaloneFolder, nameSlug);

    public const string SessionFolder = "_session";
    public const string StandaloneFolder = "_standalone";

    /// <summary>
    /// A folder name for a workspace that clashes with none of the names already
    /// taken, by appending a counter to the slug when needed.
    /// </summary>
    public static string FolderNameFor(string name, IEnumerable<string> taken)
    {
        // Comparison ignores case so names differing only in case count as clashes, e.g. on
        // case-insensitive file systems.
        var existing = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var slug = Slug.From(name, "workspace");

        if (!existing.Contains(slug))
            return slug;

        // Numbering starts at 2, so "notes" taken gives "notes-2", then "notes-3"; the loop ends
        // once a free name is found.
        var counter = 2;
        while (true)
        {
            var candidate = $"{slug}-{counter}";
            if (!existing.Contains(candidate))
                return candidate;
            counter++;
        }
    }

    /// <summary>
    /// The queue folder for dispatched messages, under the root.
    /// </summary>
    public string DispatchInbox => Path.Combine(Root, "dispatch");

    /// <summary>
    /// Keyed by the current process id so several running instances never overwrite each other's
    /// config.
    /// </summary>
    public string PlanningMcpConfig => PlanningMcpConfigFor(Environment.ProcessId);

    /// <summary>
    /// The planning MCP config of one process; each process has its own file.
    /// </summary>
    public string PlanningMcpConfigFor(int processId) => Path.Combine(McpConfigs, $"planning-{processId}.json");

    public string McpConfigs => Path.Combine(Root, "mcp");

    public string Preprompts => Path.Combine(Root, "preprompts");

    /// <summary>
    /// The preprompt folder of one process.
    /// </summary>
    public string PrepromptsFor(int processId) => Path.Combine(Preprompts, processId.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Every character of the key that is not an ASCII letter or digit becomes '-', so "tab:1/a"
    /// gives "tab-1-a.md".
    /// </summary>
    public string PlanningPreprompt(string terminalKey)
        => Path.Combine(PrepromptsFor(Environment.ProcessId), $"{new string(terminalKey.Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-').ToArray())}.md");
}

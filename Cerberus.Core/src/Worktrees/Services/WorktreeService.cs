/*
 * Creates, lists, refreshes and removes git worktrees for the repos of the open workspace, each on
 * its own branch under one of the prefixes cerberus-agent/, cerberus-session/ or cerberus/. Each
 * create or delete runs git through the shell executor, then writes or removes the worktree record
 * in the repository and publishes an event on the message bus. The three create methods validate
 * the name, resolve the workspace and repo, and reject duplicates before calling
 * CreateOnNewBranchAsync, which checks for branch clashes before git runs. Git is run in two ways:
 * RunGitAsync passes each argument separately, while RunGitCommandAsync passes one string, so
 * tokens that a POSIX shell would interpret are quoted first.
 */
using System.Text.RegularExpressions;
using Cerberus.Core.Persistence;
using Cerberus.Core.Storage;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees.Events;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Worktrees.Services;

internal sealed partial class WorktreeService : IWorktreeService
{
    /// <summary>
    /// The workspace service supplies the open workspace and its projects, the repository stores
    /// worktree records, and the storage paths decide where each kind of worktree lives on disk.
    /// </summary>
    private readonly IWorkspaceService _workspaceService;
    private readonly IWorktreeRepository _repository;
    private readonly StoragePaths _paths;
    private readonly IMessageBus _messageBus;
    private readonly IShellExecutor _shellExecutor;

    /// <summary>Argument for <c>git for-each-ref --format=…</c>, quoted so POSIX shells don't interpret the parentheses.</summary>
    private static readonly string RefNameShortFormatArg = QuoteForPosixShell("--format=%(refname:short)");

    public WorktreeService(
        IWorkspaceService workspaceService,
        IWorktreeRepository repository,
        StoragePaths paths,
        IMessageBus messageBus,
        IShellExecutor shellExecutor)
    {
        _workspaceService = workspaceService;
        _repository = repository;
        _paths = paths;
        _messageBus = messageBus;
        _shellExecutor = shellExecutor;
    }

    public async Task<Worktree> CreateWorktreeAsync(
        Guid projectId,
        string name,
        string? baseBranch = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        RequireSafeName(name, nameof(name), "Worktree name");

        var (workspace, repo) = ResolveRepo(projectId);

        var existing = await _repository.GetByWorkspaceAsync(workspace.Id);
        // Names are compared ignoring case, so "Fix" clashes with an existing "fix". Records made
        // by CreateWorktreeForProjectAsync are in the same set, so a session worktree with the
        // same name in this repo also blocks this one.
        if (existing.Any(w => w.ProjectId == repo.Id && w.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"A worktree named '{name}' already exists.");
        }

        // With name "fix-login" the branch is cerberus-agent/fix-login; the regex check above
        // keeps the name free of slashes, so this is a single level under the prefix.
        var branch = $"cerberus-agent/{name}";
        var path = _paths.StandaloneWorktree(workspace, repo, name);

        return await CreateOnNewBranchAsync(workspace, repo, name, path, branch, baseBranch, ct);
    }

    public async Task<Worktree> CreateWorktreeForProjectAsync(
        Guid projectId,
        string sessionName,
        string? baseBranch = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);
        RequireSafeName(sessionName, nameof(sessionName), "Session name");

        var (workspace, repo) = ResolveRepo(projectId);

        var existing = await _repository.GetByWorkspaceAsync(workspace.Id);
        // Same duplicate rule as CreateWorktreeAsync, only with the session branch prefix and
        // path.
        if (existing.Any(w => w.ProjectId == repo.Id && w.Name.Equals(sessionName, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"A worktree named '{sessionName}' already exists for this repo.");
        }

        var branch = $"cerberus-session/{sessionName}";
        var path = _paths.SessionWorktree(workspace, repo, sessionName);

        return await CreateOnNewBranchAsync(workspace, repo, sessionName, path, branch, baseBranch, ct);
    }

    public async Task<Worktree> CreateWorktreeForTaskAsync(
        Guid projectId,
        string sessionName,
        string taskSlug,
        string? baseBranch = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionName);
        ArgumentException.ThrowIfNullOrWhiteSpace(taskSlug);
        RequireSafeName(sessionName, nameof(sessionName), "Session name");
        RequireSafeName(taskSlug, nameof(taskSlug), "Task slug");

        var (workspace, repo) = ResolveRepo(projectId);

        // With session "s1" and task "t2" the branch is cerberus/s1/t2 and the record name is
        // "s1/t2", one folder level deeper than the other two kinds.
        var branch = $"cerberus/{sessionName}/{taskSlug}";
        var path = _paths.TaskWorktree(workspace, repo, sessionName, taskSlug);

        var existing = await _repository.GetByWorkspaceAsync(workspace.Id);
        // Unlike the other create methods, this looks up the record by branch rather than by name,
        // so the record can be reused below.
        var record = existing.FirstOrDefault(w => w.ProjectId == repo.Id && w.Branch.Equals(branch, StringComparison.OrdinalIgnoreCase));
        // A record whose folder is gone does not block; it falls through and its Id, BaseBranch
        // and CreatedAt are carried over to the new worktree.
        if (record != null && Directory.Exists(record.Path))
        {
            throw new InvalidOperationException($"A worktree for branch '{branch}' already exists.");
        }

        await RequireCommitsAsync(repo, ct);

        // Without the branch, this takes the same path as the other two create methods, including
        // the hierarchy clash checks.
        if (!await BranchExistsAsync(branch, repo.Path, ct))
        {
            return await CreateOnNewBranchAsync(workspace, repo, $"{sessionName}/{taskSlug}", path, branch, baseBranch, ct);
        }

        // The branch outlived its folder — drop git's stale registration and re-attach a worktree to it.
        await RunGitAsync(repo.Path, ct, "worktree", "prune");

        CreateParentFolder(path);

        // No -b here: the existing branch is checked out in the new folder, so its commits are
        // kept.
        var (exitCode, _, error) = await RunGitAsync(repo.Path, ct, "worktree", "add", path, branch);
        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Failed to create worktree: {error}");
        }

        // Reusing the old Id lets UpsertAsync replace the stale record instead of adding a second
        // one for the same branch. The ?? chain only runs CurrentBranchAsync when neither the
        // record nor the caller gave a base branch.
        var worktree = new Worktree
        {
            Id = record?.Id ?? Guid.NewGuid(),
            Name = $"{sessionName}/{taskSlug}",
            Path = path,
            Branch = branch,
            BaseBranch = record?.BaseBranch ?? baseBranch ?? await CurrentBranchAsync(repo.Path, ct),
            WorkspaceId = workspace.Id,
            ProjectId = repo.Id,
            SourceRepoPath = repo.Path,
            Status = WorktreeStatus.Idle,
            CreatedAt = record?.CreatedAt ?? DateTime.UtcNow,
            LastModified = DateTime.UtcNow,
        };

        await _repository.UpsertAsync(worktree);

        await _messageBus.PublishAsync(new WorktreeCreatedEvent(worktree.Id, worktree.Name, worktree.Path));

        return worktree;
    }

    /// <summary>
    /// Returns only records whose folder exists, and deletes the others from the repository as it
    /// goes, so listing has side effects.
    /// </summary>
    public async Task<IReadOnlyList<Worktree>> ListWorktreesAsync(CancellationToken ct = default)
    {
        var workspace = _workspaceService.CurrentWorkspace;
        if (workspace == null)
        {
            // No open workspace yields an empty list, not an exception.
            return Array.Empty<Worktree>();
        }

        // When the worktree root is missing (removable volume unplugged, share down, first run) the records
        // stand but nothing on disk is confirmed gone — purging here would destroy every repo's worktrees.
        // Deleting an individual missing worktree the user asked for still works; only the sweep is skipped.
        var rootAvailable = Directory.Exists(_paths.Root);

        var present = new List<Worktree>();
        foreach (var worktree in await _repository.GetByWorkspaceAsync(workspace.Id))
        {
            if (Directory.Exists(worktree.Path))
            {
                present.Add(worktree);
            }
            else if (rootAvailable)
            {
                // Only the record is removed here; git's registration and the branch are left as
                // they are.
                await _repository.DeleteAsync(worktree.Id);
            }
        }

        return present;
    }

    public async Task<Worktree?> GetWorktreeAsync(Guid worktreeId, CancellationToken ct = default)
    {
        return await _repository.GetAsync(worktreeId);
    }

    /// <summary>
    /// Steps run in order: session guard, repo check, removal of the folder through git (or prune
    /// when it is already gone), branch deletion, record deletion, event. An exception in an early
    /// step leaves the record in place.
    /// </summary>
    public async Task DeleteWorktreeAsync(Guid worktreeId, bool force = false, CancellationToken ct = default)
    {
        var worktree = await _repository.GetAsync(worktreeId)
            ?? throw new InvalidOperationException($"Worktree not found: {worktreeId}");

        // A worktree with a SessionId counts as in use; ReleaseWorktreeAsync clears it.
        if (worktree.SessionId.HasValue && !force)
        {
            throw new InvalidOperationException(
                "Cannot delete worktree while a session is active. Stop the session first or use force=true.");
        }

        var repoPath = worktree.SourceRepoPath;
        // The repo folder is required even when the worktree folder is already gone, because git
        // must run from it to prune and delete the branch.
        if (string.IsNullOrEmpty(repoPath) || !Directory.Exists(repoPath))
        {
            throw new InvalidOperationException($"The repo folder is missing: {repoPath}");
        }

        if (Directory.Exists(worktree.Path))
        {
            // With force, git is told to remove the worktree even when it holds uncommitted
            // changes.
            var (exitCode, _, error) = force
                ? await RunGitAsync(repoPath, ct, "worktree", "remove", worktree.Path, "--force")
                : await RunGitAsync(repoPath, ct, "worktree", "remove", worktree.Path);

            if (exitCode != 0)
            {
                throw new InvalidOperationException($"Failed to remove worktree: {error}");
            }

            // If the folder is still there after git succeeds, it is deleted recursively and any
            // error is ignored.
            if (Directory.Exists(worktree.Path))
            {
                try { Directory.Delete(worktree.Path, recursive: true); } catch { /* Best effort. */ }
            }
        }
        else
        {
            // The folder is already gone — just tell git to drop its stale registration.
            await RunGitAsync(repoPath, ct, "worktree", "prune");
        }

        // The exit code is not checked: when -d refuses the branch, it stays in the repo while the
        // record and event below still go ahead.
        await RunGitAsync(repoPath, ct, "branch", force ? "-D" : "-d", worktree.Branch);

        await _repository.DeleteAsync(worktreeId);

        await _messageBus.PublishAsync(new WorktreeDeletedEvent(worktreeId));
    }

    /// <summary>
    /// Recomputes change state, commit count and status from git and saves them; a missing record
    /// throws.
    /// </summary>
    public async Task RefreshStatusAsync(Guid worktreeId, CancellationToken ct = default)
    {
        var worktree = await _repository.GetAsync(worktreeId)
            ?? throw new InvalidOperationException($"Worktree not found: {worktreeId}");

        var (exitCode, output, _) = await RunGitAsync(worktree.Path, ct,
            "status", "--porcelain");

        // A failed git status counts as no changes, not as an error.
        var hasChanges = exitCode == 0 && !string.IsNullOrWhiteSpace(output);

        // The range BaseBranch..HEAD counts commits on the worktree that the base branch lacks;
        // for example, output "3\n" trims and parses to 3.
        var (countExitCode, commitOutput, _) = await RunGitAsync(worktree.Path, ct,
            "rev-list", "--count", $"{worktree.BaseBranch}..HEAD");

        // When the count cannot be read, CommitCount keeps its stored value.
        if (countExitCode == 0 && int.TryParse(commitOutput.Trim(), out var commitCount))
        {
            worktree.CommitCount = commitCount;
        }

        // An attached session wins over changes: a worktree with both is Active, not HasChanges.
        worktree.Status = worktree.SessionId.HasValue
            ? WorktreeStatus.Active
            : hasChanges
                ? WorktreeStatus.HasChanges
                : WorktreeStatus.Idle;
        worktree.LastModified = DateTime.UtcNow;

        await _repository.UpsertAsync(worktree);
    }

    /// <summary>
    /// A missing record is a silent no-op, unlike RefreshStatusAsync, which throws.
    /// </summary>
    public async Task ReleaseWorktreeAsync(Guid worktreeId, CancellationToken ct = default)
    {
        var worktree = await _repository.GetAsync(worktreeId);
        if (worktree == null)
        {
            return;
        }

        // Clearing SessionId lets DeleteWorktreeAsync proceed without force.
        worktree.SessionId = null;
        worktree.Status = WorktreeStatus.Idle;
        await _repository.UpsertAsync(worktree);
    }

    public async Task AttachAsync(Guid worktreeId, Guid agentId, CancellationToken ct = default)
    {
        var worktree = await _repository.GetAsync(worktreeId);
        if (worktree == null)
        {
            return;
        }

        // Only the given id is stored; nothing here checks that the agent exists or that another
        // session is already attached.
        worktree.SessionId = agentId;
        worktree.Status = WorktreeStatus.Active;
        await _repository.UpsertAsync(worktree);
    }

    // ---- Branch CRUD ----

    /// <summary>Lists the program's own branches in the repo that no tracked worktree of the current workspace uses.</summary>
    public async Task<IReadOnlyList<string>> FindOrphanedCerberusBranchesAsync(
        string projectPath,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        // The three patterns match the three branch prefixes the create methods use; ** also
        // matches nested names such as cerberus/s1/t2. They are quoted because the command goes
        // out as one string.
        var refPatterns = string.Concat(
            QuoteForPosixShell("refs/heads/cerberus/**"), " ",
            QuoteForPosixShell("refs/heads/cerberus-agent/**"), " ",
            QuoteForPosixShell("refs/heads/cerberus-session/**"));

        var (exitCode, output, _) = await RunGitCommandAsync(
            $"for-each-ref {RefNameShortFormatArg} {refPatterns}",
            projectPath,
            ct);

        if (exitCode != 0 || string.IsNullOrWhiteSpace(output))
        {
            // A git failure and a repo with no matching branches both give an empty list.
            return [];
        }

        // RemoveEmptyEntries drops the empty piece after git's trailing newline.
        var allBranches = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);

        // Branches still held by a tracked worktree of the open workspace are not orphaned.
        var workspace = _workspaceService.CurrentWorkspace;
        // With no open workspace every matching branch is reported as orphaned.
        var tracked = workspace is not null
            ? await _repository.GetByWorkspaceAsync(workspace.Id)
            : [];
        // Branches are compared by name only, across all repos of the workspace, ignoring case.
        var activeWorktreeBranches = tracked.Select(w => w.Branch).ToHashSet(StringComparer.OrdinalIgnoreCase);

        return allBranches.Where(b => !activeWorktreeBranches.Contains(b)).ToList();
    }

    public async Task DeleteBranchAsync(
        string branchName,
        string projectPath,
        bool force = false,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(branchName);
        ArgumentException.ThrowIfNullOrWhiteSpace(projectPath);

        // -d lets git refuse a branch not merged into its upstream or HEAD; -D deletes it
        // regardless.
        var flag = force ? "-D" : "-d";
        var (exitCode, _, error) = await RunGitAsync(projectPath, ct, "branch", flag, branchName);

        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Failed to delete branch '{branchName}': {error}");
        }
    }

    /// <summary>
    /// Cuts a brand-new worktree with a brand-new branch off <paramref name="baseBranch"/>. The caller has already
    /// resolved the workspace and repo. New branches are never allowed to clobber an existing one.
    /// </summary>
    private async Task<Worktree> CreateOnNewBranchAsync(
        Workspace workspace,
        WorkspaceProject repo,
        string name,
        string path,
        string branch,
        string? baseBranch,
        CancellationToken ct)
    {
        // This runs before CurrentBranchAsync, so an empty repo gets the first-commit message
        // instead of a failed branch lookup.
        await RequireCommitsAsync(repo, ct);

        // An empty string is treated like null; for example, with main checked out the base
        // becomes "main". With a detached HEAD git prints "HEAD", which is then used as the base.
        baseBranch = string.IsNullOrEmpty(baseBranch) ? await CurrentBranchAsync(repo.Path, ct) : baseBranch;

        // Clashes are checked before any folder is created, so a rejected name leaves no empty
        // parent folders behind.
        await ValidateBranchNotExistsAsync(branch, repo.Path, ct);

        CreateParentFolder(path);

        // -b makes git create the branch at baseBranch as part of adding the worktree.
        var (exitCode, _, error) = await RunGitAsync(repo.Path, ct,
            "worktree", "add", path, "-b", branch, baseBranch);

        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Failed to create worktree: {error}");
        }

        // Status starts as Idle with no SessionId; AttachAsync sets both later.
        var worktree = new Worktree
        {
            Id = Guid.NewGuid(),
            Name = name,
            Path = path,
            Branch = branch,
            BaseBranch = baseBranch,
            WorkspaceId = workspace.Id,
            ProjectId = repo.Id,
            SourceRepoPath = repo.Path,
            Status = WorktreeStatus.Idle,
            CreatedAt = DateTime.UtcNow,
            LastModified = DateTime.UtcNow,
        };

        await _repository.UpsertAsync(worktree);

        await _messageBus.PublishAsync(new WorktreeCreatedEvent(worktree.Id, worktree.Name, worktree.Path));

        return worktree;
    }

    /// <summary>Resolves the open workspace and the project's repo, which must exist on disk.</summary>
    private (Workspace Workspace, WorkspaceProject Repo) ResolveRepo(Guid projectId)
    {
        var workspace = _workspaceService.CurrentWorkspace;
        if (workspace == null)
        {
            throw new InvalidOperationException("No workspace is open.");
        }

        var repo = _workspaceService.GetProject(projectId);
        // A project whose folder is missing is rejected before any git command runs in it.
        if (!Directory.Exists(repo.Path))
        {
            throw new InvalidOperationException($"The repo folder is missing: {repo.Path}");
        }

        return (workspace, repo);
    }

    /// <summary>A fresh repo with no history cannot host worktrees — surface that before git fails cryptically.</summary>
    private async Task RequireCommitsAsync(WorkspaceProject repo, CancellationToken ct)
    {
        // rev-parse --verify exits non-zero when HEAD does not resolve to a commit, as in a repo
        // with no commits; --quiet suppresses the error text.
        var (headExitCode, _, _) = await RunGitAsync(repo.Path, ct, "rev-parse", "--verify", "--quiet", "HEAD");
        if (headExitCode != 0)
        {
            throw new InvalidOperationException(
                $"Make a first commit in {repo.Name} before Cerberus can create worktrees in it.");
        }
    }

    private async Task<string> CurrentBranchAsync(string repoPath, CancellationToken ct)
    {
        // --abbrev-ref gives the short branch name, for example "main", rather than the commit
        // hash; the trailing newline is trimmed.
        var (exitCode, output, _) = await RunGitAsync(repoPath, ct, "rev-parse", "--abbrev-ref", "HEAD");

        if (exitCode != 0)
        {
            throw new InvalidOperationException($"Failed to determine the current branch of {repoPath}.");
        }

        return output.Trim();
    }

    private async Task<bool> BranchExistsAsync(string branch, string repoPath, CancellationToken ct)
    {
        // show-ref --verify --quiet only sets the exit code: 0 when the full ref exists.
        var (exitCode, _, _) = await RunGitAsync(repoPath, ct, "show-ref", "--verify", "--quiet", $"refs/heads/{branch}");
        return exitCode == 0;
    }

    /// <summary>Creates the parent folders a worktree's path needs, since nested names add extra folder levels.</summary>
    private static void CreateParentFolder(string path)
    {
        // GetDirectoryName returns null for a root path, in which case no folder is created.
        var parent = Path.GetDirectoryName(path);
        if (parent != null)
        {
            Directory.CreateDirectory(parent);
        }
    }

    /// <summary>
    /// Only the name reaches the disk path and the branch, so that is the only thing validated: letters, digits,
    /// dashes and underscores.
    /// </summary>
    private static void RequireSafeName(string value, string paramName, string label)
    {
        // Dots, slashes and spaces fail the pattern, so "../x" and "a/b" are rejected; an empty
        // string also fails because the pattern needs at least one character.
        if (!SafeNameRegex().IsMatch(value))
        {
            throw new ArgumentException(
                $"{label} must contain only alphanumeric characters, hyphens, and underscores.",
                paramName);
        }
    }

    /// <summary>
    /// Rejects the two ways a new branch can clash before git fails cryptically: the exact ref already exists,
    /// or an ancestor segment (<c>cerberus/foo</c>) or descendant (<c>cerberus/foo/bar</c>) is a ref path that
    /// would block the hierarchy.
    /// </summary>
    private async Task ValidateBranchNotExistsAsync(string branchName, string projectPath, CancellationToken ct)
    {
        // Exact-ref presence first: a precise, cheap diagnosis for the common case.
        var (directExitCode, _, _) = await RunGitCommandAsync($"show-ref --verify refs/heads/{branchName}", projectPath, ct);
        // show-ref --verify exits 0 only for an exact ref, so a branch that merely starts with
        // this name does not match.
        if (directExitCode == 0)
        {
            throw new InvalidOperationException(
                $"Branch '{branchName}' already exists. Delete the existing branch or use a different name.");
        }

        // Walk parent prefixes: git refuses to create 'cerberus/foo/bar' while 'cerberus/foo' is a real ref.
        var parts = branchName.Split('/');
        // For cerberus/s1/t2 this checks cerberus and then cerberus/s1; the full name was already
        // checked above, so the loop stops one part short.
        for (var i = 1; i < parts.Length; i++)
        {
            var ancestorRef = string.Join('/', parts.Take(i));
            var (ancestorExitCode, _, _) = await RunGitCommandAsync(
                $"show-ref --verify refs/heads/{ancestorRef}", projectPath, ct);

            if (ancestorExitCode == 0)
            {
                throw new InvalidOperationException(
                    $"Cannot create branch '{branchName}': branch '{ancestorRef}' exists (hierarchical conflict). " +
                    $"Delete the '{ancestorRef}' branch first.");
            }
        }

        // For-each-ref for descendants: git refuses to create 'cerberus/foo' while 'cerberus/foo/bar' exists.
        var (descendantExitCode, descendantOutput, _) = await RunGitCommandAsync(
            $"for-each-ref {RefNameShortFormatArg} {QuoteForPosixShell($"refs/heads/{branchName}/")}",
            projectPath,
            ct);

        // The trailing slash in the pattern limits matches to refs nested under the name, so
        // cerberus/foo2 is not treated as a descendant of cerberus/foo.
        if (descendantExitCode == 0 && !string.IsNullOrWhiteSpace(descendantOutput))
        {
            var descendants = descendantOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            if (descendants.Length > 0)
            {
                throw new InvalidOperationException(
                    $"Cannot create branch '{branchName}': descendant branches exist (e.g., '{descendants[0]}'). " +
                    "Delete the descendant branches first.");
            }
        }
    }

    /// <summary>Runs git with each argument passed separately and returns its exit code, output and error.</summary>
    private async Task<(int exitCode, string output, string error)> RunGitAsync(
        string workingDirectory,
        CancellationToken ct,
        params string[] arguments)
    {
        // Each element of arguments reaches git as its own argument, so paths and branch names
        // need no quoting here.
        var command = new ShellCommand { Command = "git" }
            .WithArgumentList(arguments)
            .WithWorkingDirectory(workingDirectory);

        var result = await _shellExecutor.ExecuteAsync(command, ct);
        return (result.ExitCode, result.StandardOutput, result.StandardError);
    }

    private async Task<(int exitCode, string output, string error)> RunGitCommandAsync(
        string arguments,
        string workingDirectory,
        CancellationToken ct)
    {
        // The whole argument string is passed as written, so callers quote any token with
        // parentheses or wildcards through QuoteForPosixShell.
        var command = new ShellCommand { Command = "git" }
            .WithArguments(arguments)
            .WithWorkingDirectory(workingDirectory);

        var result = await _shellExecutor.ExecuteAsync(command, ct);
        return (result.ExitCode, result.StandardOutput, result.StandardError);
    }

    /// <summary>
    /// Quotes a token for the POSIX shell on Unix, so special characters are not read as redirects or wildcard
    /// expansions. On Windows the token is passed unchanged.
    /// </summary>
    private static string QuoteForPosixShell(string value) =>
        OperatingSystem.IsWindows() ? value : ShellQuoting.Quote(value);

    /// <summary>
    /// Matches one or more ASCII letters, digits, hyphens or underscores and nothing else, from
    /// start to end.
    /// </summary>
    [GeneratedRegex(@"^[a-zA-Z0-9\-_]+$")]
    private static partial Regex SafeNameRegex();
}

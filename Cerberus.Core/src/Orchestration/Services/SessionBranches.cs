using Cerberus.Core.Common;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Orchestration.Services;

internal sealed class SessionBranches : ISessionBranches
{
    private readonly IShellExecutor _shell;
    public SessionBranches(IShellExecutor shell) => _shell = shell;

    /// <summary>
    /// Repeated names get numbered suffixes: if "fix-login" is taken, the next is "fix-login-2",
    /// then "fix-login-3".
    /// </summary>
    public async Task<string> ChooseSessionSlugAsync(IReadOnlyList<string> repoPaths, string sessionName, CancellationToken ct = default)
    {
        var baseSlug = Slug.From(sessionName, "session");
        var branches = new List<string>();
        // Branches from every repo are pooled, so the chosen slug is free in all of them at once.
        foreach (var path in repoPaths)
        {
            var listed = await GitAsync(path, ct, "for-each-ref", "--format=%(refname:short)",
                "refs/heads/cerberus-session", "refs/heads/cerberus");
            // Both shapes: session branches and task branches — a new slug may not step on a live one.
            branches.AddRange(listed.Stdout.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries));
        }
        var slug = baseSlug;
        // Starts at 2 so the first duplicate reads as the second of its name; the base slug stays
        // unsuffixed when free.
        for (int n = 2; Collides(slug, branches); n++)
            slug = $"{baseSlug}-{n}";
        return slug;
    }

    public static string ChooseTaskSlug(string title, System.Guid taskId, string sessionSlug, System.Collections.Generic.IEnumerable<string> takenBranches)
    {
        var taken = takenBranches.ToHashSet(System.StringComparer.Ordinal);
        // Without a usable title, the fallback is the first 8 hex digits of the task id.
        var baseSlug = Slug.From(title, taskId.ToString("N")[..8]);
        var slug = baseSlug;
        // Only exact branch names under this session count, compared ordinally, so case
        // differences are distinct names.
        for (int n = 2; taken.Contains($"cerberus/{sessionSlug}/{slug}"); n++)
            slug = $"{baseSlug}-{n}";
        return slug;
    }

    // A slug collides with a session branch of the same name, or with any task branch nested under it.
    private static bool Collides(string slug, List<string> branches) =>
        branches.Any(b => b == $"cerberus-session/{slug}"
            || b.StartsWith($"cerberus/{slug}/", System.StringComparison.Ordinal));

    public async Task<PrepareResult> PrepareAsync(string taskWorktreePath, string sessionBranch, CancellationToken ct = default)
    {
        var status = await GitAsync(taskWorktreePath, ct, "status", "--porcelain", "-z");
        // A failed status is reported with git's message before any merge is tried.
        if (status.ExitCode != 0) return new(PrepareOutcome.Failed, [], status.Stderr);
        if (!string.IsNullOrWhiteSpace(status.Stdout))
            // NUL records keep a path from arriving quoted; only untracked entries are reported.
            return new(PrepareOutcome.Uncommitted, [], null,
                [.. status.Stdout.Split('\0', System.StringSplitOptions.RemoveEmptyEntries)
                    .Where(entry => entry.StartsWith("?? ", System.StringComparison.Ordinal))
                    .Select(entry => entry[3..])]);

        // The merge runs only on a clean worktree, so an abort can never discard the user's own
        // edits.
        var merge = await GitAsync(taskWorktreePath, ct, "merge", "--no-edit", sessionBranch);
        if (merge.ExitCode == 0) return new(PrepareOutcome.Ready, [], null);

        var unmerged = await GitAsync(taskWorktreePath, ct, "diff", "--name-only", "--diff-filter=U");
        var conflicts = unmerged.Stdout.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        // Aborting restores the worktree so a conflicted prepare leaves no half-merged state
        // behind.
        await GitAsync(taskWorktreePath, ct, "merge", "--abort");
        // No unmerged paths at all means the merge died before it started: the conflicted
        // verdict would contradict its own message and send the user to fix files that
        // were never the problem.
        return conflicts.Length > 0 ? new(PrepareOutcome.Conflicted, conflicts, null)
            : new(PrepareOutcome.Failed, [], merge.Stderr);
    }

    public async Task<LandResult> LandAsync(string sessionWorktreePath, string taskBranch, CancellationToken ct = default)
    {
        // Fast-forward only: landing never creates a merge commit on the session branch.
        var merge = await GitAsync(sessionWorktreePath, ct, "merge", "--ff-only", taskBranch);
        if (merge.ExitCode == 0) return new(LandOutcome.Landed, null);
        // Exit 1 means the session head is no longer an ancestor of the task branch: it moved.
        // Any other exit is a real failure, reported with git's own message.
        var ancestry = await GitAsync(sessionWorktreePath, ct, "merge-base", "--is-ancestor", "HEAD", taskBranch);
        // Any ancestry exit other than 1, including a failed check, reports the original merge
        // error.
        return ancestry.ExitCode == 1
            ? new(LandOutcome.SessionBranchMoved, null)
            : new(LandOutcome.Failed, merge.Stderr);
    }

    public async Task<string> DiffAsync(string taskWorktreePath, string sessionBranch, CancellationToken ct = default)
    {
        // Three dots diff against the merge base, showing only the task's own changes; quotePath
        // off keeps non-ASCII paths readable.
        var diff = await GitAsync(taskWorktreePath, ct, "-c", "core.quotePath=false", "diff", $"{sessionBranch}...HEAD");
        // A failing diff throws rather than returning an empty diff that would look like no
        // changes.
        if (diff.ExitCode != 0) throw new System.InvalidOperationException(diff.Stderr.Trim());
        return diff.Stdout;
    }

    private async Task<(int ExitCode, string Stdout, string Stderr)> GitAsync(string path, CancellationToken ct, params string[] arguments)
    {
        // Arguments go as a list, so branch names and paths are passed without shell quoting.
        var command = new ShellCommand { Command = "git" }.WithArgumentList(arguments).WithWorkingDirectory(path);
        var result = await _shell.ExecuteAsync(command, ct);
        return (result.ExitCode, result.StandardOutput, result.StandardError);
    }
}

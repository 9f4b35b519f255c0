/*
 * Runs each git command a landing needs through the shell executor, all via GitAsync, which
 * returns the exit code, standard output and standard error. Its operations are finding the remote
 * to push to, pushing a branch, merging a branch into the user's checkout of the base branch,
 * testing ancestry and deleting a merged branch. Failures are judged by exit code rather than
 * exceptions. Where a message is returned, it is git's own error text.
 */
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Landing.Services;

/// <summary>
/// Every git invocation a landing makes. git comes from the host shell,
/// the same as everywhere else, since it authenticates over ssh and https
/// with whatever the user's machine is set up for. Nothing here constructs
/// a Process.
/// </summary>
internal sealed class LandingGit(IShellExecutor shell) : ILandingGit
{
    public async Task<(string Name, string Url)?> FindRemoteAsync(
        string repoPath,
        string baseBranch,
        CancellationToken ct = default)
    {
        // The remote the base branch tracks is preferred when it has one.
        // Otherwise origin.
        var configured = (await GitAsync(repoPath, ct, "config", $"branch.{baseBranch}.remote"))
            .Output.Trim();
        // For base "main" with branch.main.remote set to "upstream", the candidates are upstream
        // then origin. When the setting is unset, config prints nothing and only origin remains.
        // Distinct drops the repeat when the configured remote is origin.
        var candidates = new[] { configured, "origin" }
            .Where(name => !string.IsNullOrWhiteSpace(name));
        foreach (var name in candidates.Distinct())
        {
            var result = await GitAsync(repoPath, ct, "remote", "get-url", name);
            if (result.ExitCode == 0 && !string.IsNullOrWhiteSpace(result.Output))
                return (name, result.Output.Trim());
        }
        // Null means neither candidate has a fetchable URL.
        return null;
    }

    public async Task<GitStepResult> PushAsync(
        string worktreePath,
        string remote,
        string branch,
        CancellationToken ct = default)
    {
        // `-u` records the remote as the branch's upstream.
        var result = await GitAsync(worktreePath, ct, "push", "-u", remote, branch);
        return result.ExitCode == 0
            ? GitStepResult.Ok
            : GitStepResult.Fail(result.Error.Trim());
    }

    public async Task<GitStepResult> MergeLocallyAsync(
        string repoPath,
        string baseBranch,
        string branch,
        string message,
        CancellationToken ct = default)
    {
        // On a detached HEAD, symbolic-ref fails with empty output, so head is empty and the
        // message names a detached HEAD.
        var head = (await GitAsync(repoPath, ct, "symbolic-ref", "--short", "HEAD")).Output.Trim();
        if (head != baseBranch)
        {
            return GitStepResult.Fail(
                $"Your checkout is on {(string.IsNullOrEmpty(head) ? "a detached HEAD" : head)}, not {baseBranch}. Switch to {baseBranch} and try again.");
        }

        // A merge that would be tangled with the user's own uncommitted
        // work is not something to start.
        if (!string.IsNullOrWhiteSpace(
                (await GitAsync(repoPath, ct, "status", "--porcelain", "--untracked-files=no")).Output))
        {
            return GitStepResult.Fail(
                $"Your checkout of {baseBranch} has uncommitted changes. Commit or stash them and try again.");
        }

        // `--no-ff` always records a merge commit carrying the message, even when a fast-forward
        // is possible.
        var result = await GitAsync(repoPath, ct, "merge", "--no-ff", "-m", message, branch);
        if (result.ExitCode == 0) return GitStepResult.Ok;

        // Aborting returns the checkout to its pre-merge state after a conflict, and its own
        // result is ignored. The reported text is stderr, falling back to stdout when stderr is
        // empty.
        await GitAsync(repoPath, ct, "merge", "--abort");
        return GitStepResult.Fail(
            string.IsNullOrWhiteSpace(result.Error) ? result.Output.Trim() : result.Error.Trim());
    }

    public async Task<bool> IsOnBranchAsync(
        string repoPath,
        string branch,
        string onto,
        CancellationToken ct = default)
    {
        // Exit 0 means branch is an ancestor of onto, that is, already contained in it. Any other
        // code, including errors from unknown refs, counts as false.
        var result = await GitAsync(repoPath, ct, "merge-base", "--is-ancestor", branch, onto);
        return result.ExitCode == 0;
    }

    public async Task<bool> DeleteMergedBranchAsync(
        string sessionWorktreePath,
        string branch,
        CancellationToken ct = default)
    {
        // A branch that no longer exists counts as deleted. Otherwise `-d` deletes it only when
        // git considers it merged, so an unmerged branch yields false.
        var gone = (await GitAsync(
            sessionWorktreePath, ct, "rev-parse", "--verify", "--quiet", $"refs/heads/{branch}")).ExitCode
            != 0;
        if (!gone)
            gone = (await GitAsync(sessionWorktreePath, ct, "branch", "-d", branch)).ExitCode == 0;
        return gone;
    }

    private async Task<(int ExitCode, string Output, string Error)> GitAsync(
        string path,
        CancellationToken ct,
        params string[] arguments)
    {
        var command = new ShellCommand { Command = "git" }
            .WithArgumentList(arguments)
            .WithWorkingDirectory(path);
        var result = await shell.ExecuteAsync(command, ct);
        // A nonzero exit does not throw here; each caller inspects the code itself.
        return (result.ExitCode, result.StandardOutput, result.StandardError);
    }
}

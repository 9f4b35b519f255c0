/*
 * Opens a pull request for a GitHub remote by running the `gh` command line tool through the
 * injected shell executor. OpenPullRequestAsync first asks `gh auth status` about the remote's
 * host. It then writes the body to a temporary file and runs `gh pr create` with that file. The
 * last output line is taken as the pull request URL. Any failure other than cancellation returns a
 * precomputed browser fallback marked false.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Landing.Services;

/// <summary>
/// A GitHub remote: pull requests go through the installed and logged-in
/// `gh`. When it is absent or not logged in the same description opens in
/// the browser instead. `gh` is never installed or signed into by this class.
/// </summary>
internal sealed class GitHubHost(
    IShellExecutor shell,
    ILogger<GitHubHost>? logger = null) : IGitHost
{
    private readonly ILogger _logger = logger ?? NullLogger<GitHubHost>.Instance;

    public bool Matches(GitRemote remote) => remote.Kind == GitHostKind.GitHub;

    public async Task<PullRequestResult> OpenPullRequestAsync(
        PullRequestRequest request,
        CancellationToken ct = default)
    {
        // The fallback is built before anything runs, so every unsuccessful path returns the same
        // false result with the URL from BrowserGitHost.NewPullRequestUrl.
        var fallback = new PullRequestResult(
            false,
            BrowserGitHost.NewPullRequestUrl(request.Remote, request.BaseBranch, request.HeadBranch));
        if (!await IsLoggedInAsync(request, ct)) return fallback;

        // The body is passed as a file rather than an argument. The N-formatted Guid gives each
        // call its own file name, so concurrent calls never share one.
        var bodyFile = Path.Combine(Path.GetTempPath(), $"cerberus-pr-{Guid.NewGuid():N}.md");
        try
        {
            await File.WriteAllTextAsync(bodyFile, request.Body, ct);
            var result = await GhAsync(request.RepoPath, ct,
                "pr", "create",
                "--base", request.BaseBranch,
                "--head", request.HeadBranch,
                "--title", request.Title,
                "--body-file", bodyFile);
            // The last line of trimmed output is used, because `gh` can print other lines before
            // the URL. Empty output splits to a single empty string, which fails Uri.TryCreate and
            // leads to the fallback.
            var url = result.StandardOutput.Trim().Split('\n').LastOrDefault()?.Trim();
            if (result.ExitCode == 0 && Uri.TryCreate(url, UriKind.Absolute, out _))
                return new PullRequestResult(true, url!);

            _logger.LogWarning("gh pr create failed: {Error}", result.StandardError);
            return fallback;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "gh pr create could not run");
            return fallback;
        }
        finally
        {
            // This runs on success, failure and cancellation alike. File.Delete does not throw
            // when the file was never created.
            File.Delete(bodyFile);
        }
    }

    private async Task<bool> IsLoggedInAsync(PullRequestRequest request, CancellationToken ct)
    {
        try
        {
            var result = await GhAsync(request.RepoPath, ct,
                "auth", "status", "--hostname", request.Remote.Host);
            // A nonzero exit, such as not being logged in for this host, yields false. If `gh`
            // cannot start at all, the catch below also yields false.
            return result.ExitCode == 0;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "gh could not be started");
            return false;
        }
    }

    private Task<ShellResult> GhAsync(string repoPath, CancellationToken ct, params string[] arguments)
    {
        var command = new ShellCommand { Command = "gh" }
            .WithArgumentList(arguments)
            .WithWorkingDirectory(repoPath);
        return shell.ExecuteAsync(command, ct);
    }
}

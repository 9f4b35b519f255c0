/*
 * Answers repository questions about a folder by running git in it through the injected shell
 * executor, then reading the exit code and output. Each method that runs git first checks that the
 * folder exists, and maps the outcome to a Result with an ErrorKind, or to null.
 * DetectRepositoryName works on the path text alone.
 */
using Cerberus.Core.Common;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Projects.Services;

/// <summary>
/// Answers repository questions by asking git in the folder itself.
/// </summary>
internal sealed class ProjectService(IShellExecutor shell) : IProjectService
{
    /// <summary>
    /// On success, Result holds the top folder as an absolute path without a trailing separator.
    /// Asked about /work/repo/src, git prints /work/repo plus a newline, and the Trim and
    /// GetFullPath calls turn that into /work/repo.
    /// </summary>
    public async Task<Result<string>> ResolveRepositoryAsync(string folderPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return Result<string>.Fail($"{folderPath} does not exist.", ErrorKind.PathNotFound);

        // A folder inside a repository resolves to the repository's own top folder.
        var (exitCode, output, _) = await GitAsync(folderPath, ct, "rev-parse", "--show-toplevel");
        // Exit code 127 is read as git being missing, since that is the code a shell gives when it
        // cannot find a command. It is tested before the general failure below so the caller gets
        // the clearer message.
        if (exitCode == 127)
            return Result<string>.Fail("git is not installed or not on the PATH.", ErrorKind.GitCommandFailed);
        if (exitCode != 0 || string.IsNullOrWhiteSpace(output))
            return Result<string>.Fail($"{folderPath} is not in a git repository.", ErrorKind.NotGitRepository);

        return Result<string>.Ok(Path.TrimEndingDirectorySeparator(Path.GetFullPath(output.Trim())));
    }

    public async Task<Result> InitRepositoryAsync(string folderPath, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return Result.Fail($"{folderPath} does not exist.", ErrorKind.PathNotFound);

        var (exitCode, _, error) = await GitAsync(folderPath, ct, "init");
        return exitCode == 0
            ? Result.Ok()
            : Result.Fail($"git init failed in {folderPath}: {error.Trim()}", ErrorKind.GitCommandFailed);
    }

    /// <summary>
    /// Returns null when the folder is missing or when neither symbolic-ref lookup gives a name.
    /// Directory.Exists is false for a null or empty path, so those inputs also return null.
    /// </summary>
    public async Task<string?> GetDefaultBranchAsync(string repoPath, CancellationToken ct = default)
    {
        if (!Directory.Exists(repoPath))
            return null;

        // The remote's default branch first ("origin/main" gives "main"), then the branch checked
        // out; a detached HEAD has neither.
        var (remoteExit, remote, _) = await GitAsync(repoPath, ct, "symbolic-ref", "--quiet", "--short", "refs/remotes/origin/HEAD");
        if (remoteExit == 0 && remote.Trim() is { Length: > 0 } remoteHead)
            return remoteHead.StartsWith("origin/", StringComparison.Ordinal) ? remoteHead["origin/".Length..] : remoteHead;

        var (headExit, head, _) = await GitAsync(repoPath, ct, "symbolic-ref", "--quiet", "--short", "HEAD");
        return headExit == 0 && head.Trim() is { Length: > 0 } current ? current : null;
    }

    public string DetectRepositoryName(string repoPath)
    {
        // Trimming first makes /work/repo/ give repo rather than an empty name. A root such as /
        // still gives an empty name, and then the path itself is returned.
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(repoPath));
        return string.IsNullOrEmpty(name) ? repoPath : name;
    }

    private async Task<(int ExitCode, string Output, string Error)> GitAsync(string path, CancellationToken ct, params string[] arguments)
    {
        var command = new ShellCommand { Command = "git" }.WithArgumentList(arguments).WithWorkingDirectory(path);
        var result = await shell.ExecuteAsync(command, ct);
        return (result.ExitCode, result.StandardOutput, result.StandardError);
    }
}

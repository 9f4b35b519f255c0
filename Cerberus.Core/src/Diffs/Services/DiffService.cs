using System.Runtime.CompilerServices;
using Mythetech.Framework.Infrastructure.Shell;
using Microsoft.Extensions.Logging;

/// <summary>
/// Reads what's changed in a project by running git.
///
/// merge-base finds where the branch forked, and one name-status, one numstat
/// and one status against that point describe every change on it. Untracked
/// files named by status are read from disk.
///
/// git only reads here. It runs with --no-optional-locks, so inspecting a diff
/// doesn't write the project's index and can't disturb the git client driving
/// the agents.
/// </summary>
namespace Cerberus.Core.Diffs.Services;

internal sealed class DiffService : IDiffService
{
    /// <summary>
    /// How much of an untracked file is read to decide whether it's text.
    /// </summary>
    private const int BinarySniffLength = 8000;

    /// <summary>
    /// Above this an untracked file is summarized rather than read into
    /// the diff, which keeps the changes list responsive when one of them is
    /// a log that never stopped growing.
    /// </summary>
    internal const long MaxUntrackedBytes = 1024 * 1024;

    private readonly IShellExecutor _shell;
    private readonly ILogger<DiffService> _logger;

    public DiffService(IShellExecutor shell, ILogger<DiffService> logger)
    {
        _shell = shell;
        _logger = logger;
    }

    public async Task<DiffSummary> GetSummaryAsync(DiffRequest request, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.RepositoryPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.BaseRef);

        if (!Directory.Exists(request.RepositoryPath))
        {
            throw new DiffUnavailableException($"{request.RepositoryPath} no longer exists.");
        }

        var repository = request.RepositoryPath;

        // Everything after merge-base needs only its output, so the other four run at once.
        var mergeBase = (await RunGitAsync(repository, ct, "merge-base", request.BaseRef, "HEAD")).Trim();
        var range = RangeOf(request, mergeBase);

        // Each of these depends only on the merge-base, which is why they can start together and
        // be awaited as a group.
        var commitsAheadRead = RunGitAsync(repository, ct, "rev-list", "--count", $"{mergeBase}..HEAD");
        var statusesRead = RunGitAsync(repository, ct, ["diff", "-M", "--name-status", "-z", .. range]);
        var countsRead = RunGitAsync(repository, ct, ["diff", "-M", "--numstat", "-z", .. range]);
        var workingTreeRead = request.IncludeWorkingTree
            ? RunGitAsync(repository, ct, "status", "--porcelain=v1", "-z", "--untracked-files=all")
            : Task.FromResult(string.Empty);

        await Task.WhenAll(commitsAheadRead, statusesRead, countsRead, workingTreeRead);

        // Unparseable output is taken as no commits ahead rather than failing the whole summary.
        var commitsAhead = int.TryParse((await commitsAheadRead).Trim(), out var ahead) ? ahead : 0;

        var counts = new Dictionary<string, GitDiffParser.NumstatEntry>(StringComparer.Ordinal);
        foreach (var entry in GitDiffParser.ParseNumstat(await countsRead))
        {
            // Later entries for the same path replace earlier ones, so each path keeps one count.
            counts[entry.Path] = entry;
        }

        var files = GitDiffParser.ParseNameStatus(await statusesRead)
            .Select(
                entry =>
                {
                    // A path absent from numstat leaves count null, and its lines fall back to
                    // zero.
                    counts.TryGetValue(entry.Path, out var count);
                    return new DiffFile
                    {
                        Path = entry.Path,
                        OldPath = entry.OldPath,
                        Status = entry.Status,
                        LinesAdded = count?.Added ?? 0,
                        LinesDeleted = count?.Deleted ?? 0,
                        IsBinary = count?.IsBinary ?? false,
                    };
                })
            .ToList();

        var workingTree = GitDiffParser.ParseStatus(await workingTreeRead);
        // Entries ending in a slash are directories, not files, and have nothing to read.
        foreach (var path in workingTree.Untracked.Where(path => !path.EndsWith('/')))
        {
            files.Add(await DescribeUntrackedAsync(repository, path, ct));
        }

        return new DiffSummary
        {
            Request = request,
            MergeBase = mergeBase,
            CommitsAhead = commitsAhead,
            HasUncommittedChanges = workingTree.HasChanges,
            Files = files.OrderBy(file => file.Path, StringComparer.Ordinal).ToList(),
        };
    }

    public async Task<FilePatch> GetFilePatchAsync(
        DiffSummary summary,
        DiffFile file,
        CancellationToken ct = default)
    {
        var repository = summary.Request.RepositoryPath;

        if (!Directory.Exists(repository))
        {
            throw new DiffUnavailableException($"{repository} no longer exists.");
        }

        if (file.IsUntracked)
        {
            return await ReadUntrackedPatchAsync(repository, file, ct);
        }

        // A rename needs both names in the pathspec, or -M can't pair the old path with the new
        // one and the patch shows an add alone.
        var pathspec = file.OldPath is null
            ? new[] { file.Path }
            : [file.Path, file.OldPath];

        var patch = await RunGitAsync(
            repository,
            ct,
            ["diff", "-M", "--no-color", "--no-ext-diff", .. RangeOf(summary.Request, summary.MergeBase), "--", .. pathspec]);

        return GitDiffParser.ParsePatch(patch);
    }

    /// <summary>
    /// Untracked files have no index entry, so git diff knows nothing about
    /// them and no patch can be had from it. They're written out whole
    /// instead, which is every line of the file an addition.
    /// </summary>
    private static async Task<FilePatch> ReadUntrackedPatchAsync(
        string repository,
        DiffFile file,
        CancellationToken ct)
    {
        var path = Path.Combine(repository, file.Path);
        try
        {
            if (!File.Exists(path))
            {
                return FilePatch.Missing;
            }

            if (file.IsBinary)
            {
                return new FilePatch { IsBinary = true };
            }

            // The summary's size flag may be stale, so the length is checked again on disk before
            // the whole file is read.
            if (file.IsTooLarge || new FileInfo(path).Length > MaxUntrackedBytes)
            {
                return new FilePatch { IsTooLarge = true };
            }

            return GitDiffParser.ForNewFile(await File.ReadAllTextAsync(path, ct));
        }
        catch (Exception exception) when (
            exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return FilePatch.Missing;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            throw new DiffUnavailableException($"Couldn't read {file.Path}: {exception.Message}");
        }
    }

    /// <summary>
    /// With the working tree included the diff runs from the merge-base to what's on disk;
    /// otherwise it stops at the last commit.
    /// </summary>
    private static string[] RangeOf(DiffRequest request, string mergeBase) =>
        request.IncludeWorkingTree ? [mergeBase] : [mergeBase, "HEAD"];

    /// <summary>
    /// Describes a file git doesn't know about by reading it rather than by
    /// diffing it.
    /// </summary>
    private async Task<DiffFile> DescribeUntrackedAsync(string repository, string path, CancellationToken ct)
    {
        var file = new DiffFile { Path = path, Status = DiffFileStatus.Added, IsUntracked = true };

        try
        {
            var stream = new FileStream(
                Path.Combine(repository, path),
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                64 * 1024,
                useAsync: true);

            await using (stream)
            {
                var header = new byte[BinarySniffLength];
                // A file shorter than the sniff length returns fewer bytes rather than throwing,
                // and only the bytes actually read are checked.
                var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, ct);

                if (GitDiffParser.LooksBinary(header.AsSpan(0, read)))
                {
                    return file with { IsBinary = true };
                }

                // The binary check comes first so a large binary file is reported as binary, not
                // as too large.
                if (stream.Length > MaxUntrackedBytes)
                {
                    return file with { IsTooLarge = true };
                }

                // The sniff read advanced the stream, so it is rewound before counting or the
                // first 8000 bytes would be missed.
                stream.Position = 0;
                return file with { LinesAdded = await CountLinesAsync(stream, ct) };
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "Could not read untracked file {Path}", path);
            // An unreadable file still appears in the list as an addition, just without line
            // counts.
            return file;
        }
    }

    /// <summary>
    /// A final line without a newline is still a line, which is what a viewer
    /// of a diff would count, so it is counted too.
    /// </summary>
    private static async Task<int> CountLinesAsync(Stream stream, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        var lines = 0;
        byte last = (byte)'\n';

        int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            lines += buffer.AsSpan(0, read).Count((byte)'\n');
            last = buffer[read - 1];
        }

        // A file that is empty reads nothing and keeps last as '\n', so it counts as zero lines;
        // "a\nb" gives one newline plus the unterminated final line, so two.
        return last == (byte)'\n' ? lines : lines + 1;
    }

    private async Task<string> RunGitAsync(
        string repository,
        CancellationToken ct,
        params string[] arguments)
    {
        var command = new ShellCommand
        {
            Command = "git",
        }.WithArgumentList(
            [
                "-c", "core.quotePath=false",
                "--literal-pathspecs",
                "--no-optional-locks",
                .. arguments,
            ]).WithWorkingDirectory(repository);

        ShellResult result;
        try
        {
            result = await _shell.ExecuteAsync(command, ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // git not being installed at all, or the project's permissions
            // not letting it read, both look the same from here.
            _logger.LogWarning(exception, "git could not be started in {Repository}", repository);
            throw new DiffUnavailableException($"Couldn't run git in {repository}: {exception.Message}");
        }

        if (!result.Success)
        {
            _logger.LogDebug(
                "git {Arguments} failed in {Repository}: {Error}",
                string.Join(' ', arguments),
                repository,
                result.StandardError);
            throw new DiffUnavailableException(DescribeFailure(arguments, result.StandardError));
        }

        return result.StandardOutput;
    }

    private static string DescribeFailure(string[] arguments, string error)
    {
        var detail = string.IsNullOrWhiteSpace(error) ? "git gave no reason." : error.Trim();

        // A merge-base failure usually means the base branch can't be resolved, so its message
        // names that branch.
        return arguments[0] == "merge-base"
            ? $"Couldn't compare against {arguments[1]}: {detail}"
            : $"git {arguments[0]} failed: {detail}";
    }
}

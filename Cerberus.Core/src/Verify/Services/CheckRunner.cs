using System.Diagnostics;
using System.Text;
using Cerberus.Core.Persistence;
using Cerberus.Core.Terminals;
using Cerberus.Core.Verify.Events;
using Cerberus.Core.Worktrees;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Shell;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Verify.Services;

/// <summary>
/// Runs a check through the terminal host so the run is the same process the user can watch.
/// </summary>
internal sealed class CheckRunner : ICheckRunner
{
    /// <summary>Enough output for anything a tail can read, small enough that a log cannot run away.</summary>
    internal const int DefaultOutputLimit = 256 * 1024;

    /// <summary>
    /// Fixed size for the terminal a check runs in, independent of any view attached to it.
    /// </summary>
    private const int Cols = 120;
    private const int Rows = 40;
    private static readonly TimeSpan ExitCodeWait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Set so tooling in the repo using the `is-ci` package, and the widespread convention it
    /// follows, treats a check as a CI run.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> CheckEnvironment =
        new Dictionary<string, string> { ["CI"] = "true" };

    private readonly ITerminalHost _host;
    private readonly IWorktreeService _worktrees;
    private readonly ICheckService _checks;
    private readonly ICheckResultRepository _results;
    private readonly IShellExecutor _shell;
    private readonly IMessageBus _bus;
    private readonly ILogger<CheckRunner> _logger;
    private readonly int _outputLimit;

    public CheckRunner(
        ITerminalHost host,
        IWorktreeService worktrees,
        ICheckService checks,
        ICheckResultRepository results,
        IShellExecutor shell,
        IMessageBus bus,
        ILogger<CheckRunner> logger)
        : this(host, worktrees, checks, results, shell, bus, logger, DefaultOutputLimit)
    {
    }

    internal CheckRunner(
        ITerminalHost host,
        IWorktreeService worktrees,
        ICheckService checks,
        ICheckResultRepository results,
        IShellExecutor shell,
        IMessageBus bus,
        ILogger<CheckRunner> logger,
        int outputLimit)
    {
        _host = host;
        _worktrees = worktrees;
        _checks = checks;
        _results = results;
        _shell = shell;
        _bus = bus;
        _logger = logger;
        _outputLimit = outputLimit;
    }

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Task<CheckResult>> _running = new();
    private readonly Lock _startLock = new();

    public Task<CheckResult> RunAsync(Guid worktreeId, Guid checkId, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested)
        {
            return Task.FromCanceled<CheckResult>(ct);
        }

        var key = ICheckRunner.KeyFor(worktreeId, checkId);
        Task<CheckResult> run;
        lock (_startLock)
        {
            // The lock makes lookup and insert one step, so two callers racing on the same key
            // share one run instead of each starting its own.
            if (!_running.TryGetValue(key, out run!))
            {
                // RunOnceAsync yields before doing any work, so the store above happens under the
                // lock before the run can finish and remove its own key.
                run = RunOnceAsync(worktreeId, checkId, key);
                _running[key] = run;
            }
        }

        // WaitAsync detaches the caller, it does not cancel the underlying run, so a cancelled
        // waiter still gets its result saved and the next caller still waits for the one already
        // running rather than starting a duplicate.
        return run.WaitAsync(ct);
    }

    public async Task<IReadOnlyList<CheckResult>> RunAllAsync(Guid worktreeId, CancellationToken ct = default)
    {
        // A worktree that already has a check running does not start the sequence.
        if (IsRunningAny(worktreeId))
        {
            return Array.Empty<CheckResult>();
        }

        var worktree = await _worktrees.GetWorktreeAsync(worktreeId, ct);
        if (worktree is null)
        {
            return Array.Empty<CheckResult>();
        }

        var results = new List<CheckResult>();
        foreach (var check in await _checks.GetChecksAsync(worktree.ProjectId))
        {
            // A check removed while earlier ones ran is skipped rather than started, since its run
            // would throw on the missing check.
            if (await _checks.GetCheckAsync(check.Id) is null)
            {
                continue;
            }

            var result = await RunAsync(worktreeId, check.Id, ct);
            results.Add(result);
            // Stopped and CouldNotStart end the sequence as a failure does; only Passed moves on.
            if (result.Outcome != CheckOutcome.Passed)
            {
                break;
            }
        }

        return results;
    }

    public Task StopAsync(Guid worktreeId, Guid checkId) =>
        _host.StopAsync(ICheckRunner.KeyFor(worktreeId, checkId));

    public bool IsRunning(Guid worktreeId, Guid checkId) =>
        _running.ContainsKey(ICheckRunner.KeyFor(worktreeId, checkId));

    public bool IsRunningAny(Guid worktreeId)
    {
        // Matches the form of ICheckRunner.KeyFor; the trailing colon keeps the match to this
        // worktree's id.
        var prefix = $"check:{worktreeId}:";
        return _running.Keys.Any(k => k.StartsWith(prefix, StringComparison.Ordinal));
    }

    public async Task<string?> CurrentCommitAsync(Guid worktreeId)
    {
        var worktree = await _worktrees.GetWorktreeAsync(worktreeId);
        return worktree is null ? null : await ReadHeadAsync(worktree.Path);
    }

    private async Task<CheckResult> RunOnceAsync(Guid worktreeId, Guid checkId, string key)
    {
        // Without this yield a run that finished synchronously would remove its key before
        // RunAsync stored it, leaving a finished task in the map for good.
        await Task.Yield();
        try
        {
            var worktree = await _worktrees.GetWorktreeAsync(worktreeId)
                           ?? throw new InvalidOperationException($"Worktree {worktreeId} not found.");
            var check = await _checks.GetCheckAsync(checkId)
                        ?? throw new InvalidOperationException($"Check {checkId} not found.");

            await _bus.PublishAsync(new CheckRunChangedEvent(worktreeId, checkId));
            var result = await ExecuteAsync(worktree, check, key);
            await SaveAsync(result);
            return result;
        }
        finally
        {
            // Removal sits in finally so a run that throws, for example on a missing worktree,
            // still frees the key and a later call can start afresh.
            _running.TryRemove(key, out _);
            await _bus.PublishAsync(new CheckRunChangedEvent(worktreeId, checkId));
        }
    }

    private async Task<CheckResult> ExecuteAsync(Worktree worktree, RepoCheck check, string key)
    {
        var startedAt = DateTime.UtcNow;
        var clock = Stopwatch.StartNew();
        if (!Directory.Exists(worktree.Path))
        {
            // Commit is null here because there is no folder to read HEAD from.
            return Result(CheckOutcome.CouldNotStart, null, $"The worktree folder {worktree.Path} no longer exists.", null);
        }

        // Recorded when the check starts rather than when it finishes, so a result can say plainly
        // that the tree moved underneath the run instead of passing for a verdict on the new tree.
        var commit = await ReadHeadAsync(worktree.Path);

        IHostedTerminal terminal;
        try
        {
            terminal = await _host.StartAsync(
                key,
                new TerminalLaunch(worktree.Path, check.Command, CheckEnvironment),
                Cols,
                Rows);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Check {Check} could not start in {Worktree}", check.Name, worktree.Path);
            return Result(CheckOutcome.CouldNotStart, null, $"The check could not start: {e.Message}", commit);
        }

        var output = new StringBuilder();
        using (var attachment = terminal.Attach())
        {
            // Attach is taken before reading so nothing written in between is lost; what was
            // written before it is already in the scrollback.
            Append(output, attachment.Scrollback);
            await foreach (var chunk in attachment.Output.ReadAllAsync())
            {
                Append(output, chunk);
            }
        }

        // The output channel closing does not carry the exit code, so the code is awaited
        // separately, for at most ExitCodeWait (2 seconds).
        var exitCode = await WaitForExitCodeAsync(terminal);
        // No code within the wait means the check did not finish on its own, so it counts as stopped.
        var outcome = exitCode is null ? CheckOutcome.Stopped
            : exitCode == 0 ? CheckOutcome.Passed
            : CheckOutcome.Failed;
        return Result(outcome, exitCode, output.ToString(), commit);

        CheckResult Result(CheckOutcome outcome, int? exitCode, string output, string? commit) =>
            new()
            {
                WorkspaceId = worktree.WorkspaceId,
                WorktreeId = worktree.Id,
                CheckId = check.Id,
                CheckName = check.Name,
                Command = check.Command,
                Outcome = outcome,
                ExitCode = exitCode,
                StartedAt = startedAt,
                Duration = clock.Elapsed,
                Commit = commit,
                Output = output,
            };
    }

    private async Task SaveAsync(CheckResult result)
    {
        // A check or worktree removed while a run was on it would resurrect rows its cascade
        // already deleted. The result is dropped rather than written.
        if (await _checks.GetCheckAsync(result.CheckId) is null
            || await _worktrees.GetWorktreeAsync(result.WorktreeId) is null)
        {
            return;
        }

        await _results.ReplaceAsync(result);
    }

    private void Append(StringBuilder output, string chunk)
    {
        output.Append(chunk);
        // Keeps only the newest _outputLimit characters, dropping from the front; with the default
        // limit of 262,144, appending 1,000 characters to a full buffer drops the oldest 1,000.
        var excess = output.Length - _outputLimit;
        if (excess > 0)
        {
            output.Remove(0, excess);
        }
    }

    private static async Task<int?> WaitForExitCodeAsync(IHostedTerminal terminal)
    {
        try
        {
            return await terminal.Exited.WaitAsync(ExitCodeWait);
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    private async Task<string?> ReadHeadAsync(string path)
    {
        if (!Directory.Exists(path))
        {
            return null;
        }

        var result = await _shell.ExecuteAsync(
            new ShellCommand { Command = "git" }
                .WithArgumentList(["rev-parse", "HEAD"])
                .WithWorkingDirectory(path));
        // Any non-zero git exit, such as a folder that is not a repository, gives null rather than
        // an error.
        return result.ExitCode == 0 ? result.StandardOutput.Trim() : null;
    }
}

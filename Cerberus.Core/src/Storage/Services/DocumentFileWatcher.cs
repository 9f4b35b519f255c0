/*
 * Watches individual files and reports each change once per burst. Every watched path gets its own
 * FileSystemWatcher, whose events only write the path into an unbounded channel. A loop started in
 * the constructor reads that channel and waits in 250 ms steps until no new paths arrive. It then
 * calls the derived class's PublishChangedAsync once for each distinct path, with that file's id.
 * Disposal stops the watchers, ends the channel and cancels the loop, then waits up to three
 * seconds for it to finish.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Storage.Services;

/// <summary>
/// Announces changes to files under workspace folders so the rest of the app
/// stays in sync with edits made to the files directly.
///
/// Editor saves often arrive as a burst of events, so every file has its own
/// watcher and changes are queued through one channel that publishes after a
/// short quiet period — one change event no matter how noisy the save was.
/// </summary>
public abstract class DocumentFileWatcher : IAsyncDisposable
{
    /// <summary>
    /// Keyed by the path exactly as passed to WatchFile; the channel carries the same strings, so
    /// the lookup in PublishAsync matches.
    /// </summary>
    private readonly ConcurrentDictionary<string, WatchedFile> _watched = new();
    private readonly Channel<string> _changes = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _publishLoopCancellation = new();
    private readonly ILogger _logger;
    private readonly Task _publishLoop;
    private bool _disposed;

    private static readonly TimeSpan QuietPeriod = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan PublishLoopShutdownTimeout = TimeSpan.FromSeconds(3);

    protected abstract Task PublishChangedAsync(Guid id, string filePath);

    protected DocumentFileWatcher(ILogger logger)
    {
        _logger = logger;
        // The loop runs for the object's whole life but has nothing to read until WatchFile
        // registers a watcher.
        _publishLoop = RunPublishLoopAsync(_publishLoopCancellation.Token);
    }

    public void WatchFile(string filePath, Guid id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        // A path already watched keeps its first id; calling again with a new id changes nothing.
        if (_watched.ContainsKey(filePath)) return;

        var directory = Path.GetDirectoryName(filePath);
        var fileName = Path.GetFileName(filePath);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(fileName)) return;
        // FileSystemWatcher needs an existing directory, so the folder is created first.
        Directory.CreateDirectory(directory);

        var watcher = new FileSystemWatcher(directory, fileName)
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
        };
        watcher.Changed += (_, _) => _changes.Writer.TryWrite(filePath);
        watcher.Created += (_, _) => _changes.Writer.TryWrite(filePath);
        watcher.Renamed += (_, _) => _changes.Writer.TryWrite(filePath);

        // Another thread may have added the same path since the check above; in that case this
        // call disposes its own watcher and keeps the existing one.
        if (!_watched.TryAdd(filePath, new WatchedFile(id, watcher)))
        {
            watcher.Dispose();
            return;
        }
        watcher.EnableRaisingEvents = true;
    }

    public void StopWatching(string filePath)
    {
        if (_watched.TryRemove(filePath, out var watched))
            watched.Watcher.Dispose();
    }

    public void StopAll()
    {
        foreach (var filePath in _watched.Keys)
            StopWatching(filePath);
    }

    private async Task RunPublishLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (var first in _changes.Reader.ReadAllAsync(ct))
            {
                // Example: A, A, B arrive within 250 ms. First is A; after the delay, A and B are
                // drained, so the set is {A, B} and another delay runs; once nothing more has
                // arrived, A and B are published once each.
                var changed = new HashSet<string> { first };
                do
                {
                    // Coalesce a burst of filesystem events into one publish
                    await Task.Delay(QuietPeriod, ct);
                } while (TakeWaitingChanges(changed));

                foreach (var filePath in changed)
                    await PublishAsync(filePath);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private bool TakeWaitingChanges(HashSet<string> changed)
    {
        var any = false;
        while (_changes.Reader.TryRead(out var next))
        {
            changed.Add(next);
            any = true;
        }
        return any;
    }

    private async Task PublishAsync(string filePath)
    {
        // A file that stopped being watched while its change waited is dropped.
        if (!_watched.TryGetValue(filePath, out var watched)) return;
        try
        {
            await PublishChangedAsync(watched.Id, filePath);
        }
        catch (Exception ex)
        {
            // Logging instead of throwing keeps the loop running for the other files.
            _logger.LogWarning(ex, "Announcing a change to {FilePath} failed", filePath);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;

        StopAll();
        _changes.Writer.TryComplete();
        // Completing the writer ends ReadAllAsync; cancelling also breaks off a running delay,
        // whose exception the loop swallows.
        await _publishLoopCancellation.CancelAsync();
        try
        {
            await _publishLoop.WaitAsync(PublishLoopShutdownTimeout);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("File change loop did not shut down within the timeout");
        }
        _publishLoopCancellation.Dispose();
    }

    private sealed record WatchedFile(Guid Id, FileSystemWatcher Watcher);
}

using System.ComponentModel;

namespace Cerberus.Core.Workspaces.Services;

/// <summary>
/// Decides whether the process recorded in a lock file is still a running Cerberus.
/// </summary>
internal static class ProcessLiveness
{
    /// <summary>
    /// True when the id names a running process with the same name as this one.
    ///
    /// Process ids are reused, so a live id alone decides nothing: the name is
    /// checked too.
    /// </summary>
    public static bool IsRunningCerberus(int processId)
    {
        // The process can exit between GetProcessById and HasExited; either way it counts as not
        // running.
        try
        {
            using var process = System.Diagnostics.Process.GetProcessById(processId);
            using var current = System.Diagnostics.Process.GetCurrentProcess();
            return !process.HasExited && process.ProcessName == current.ProcessName;
        }
        catch (Exception exception) when (exception is ArgumentException
            or InvalidOperationException or Win32Exception)
        {
            // Not running, ended before it could be asked, or not permitted to be
            // asked. Either way it holds nothing.
            return false;
        }
    }
}

/// <summary>
/// One file per held workspace, named by its id and holding the owner's process id:
/// a file whose owner is still running means that process holds the workspace.
/// </summary>
internal sealed class WorkspaceLocks : IWorkspaceLocks, IDisposable
{
    private readonly string _directory;
    private readonly int _processId;
    private readonly Func<int, bool> _isRunning;
    /// <summary>
    /// Workspaces this instance acquired, so Dispose can release them; it is guarded by _sync.
    /// </summary>
    private readonly HashSet<Guid> _held = new();
    private readonly object _sync = new();

    public WorkspaceLocks(string directory, int processId, Func<int, bool> isRunning)
    {
        _directory = directory;
        _processId = processId;
        _isRunning = isRunning;
    }

    /// <summary>The locks, as this running Cerberus reads them.</summary>
    public static WorkspaceLocks ForThisProcess() => new(
        Path.Combine(Cerberus.Core.Persistence.CerberusDatabase.AppDataDirectory, "locks"),
        Environment.ProcessId,
        ProcessLiveness.IsRunningCerberus);

    public int? GetOwner(Guid workspaceId)
    {
        var path = PathFor(workspaceId);
        var owner = ReadOwner(path);
        // A file recording our own id never blocks us, so acquiring again from the same process
        // succeeds.
        if (owner is null || owner == _processId)
        {
            return null;
        }

        // A stale file is deleted only once its owner is known to be dead, and the workspace then
        // counts as free.
        if (_isRunning(owner.Value))
        {
            return owner;
        }

        // A holder that is gone may not have cleaned up after itself.
        TryDelete(path);
        return null;
    }

    public bool TryAcquire(Guid workspaceId)
    {
        // The check and the create are not atomic; CreateNew below settles the race between them.
        if (GetOwner(workspaceId) is not null)
        {
            return false;
        }

        var path = PathFor(workspaceId);
        try
        {
            // The locks directory may not exist yet on first use.
            Directory.CreateDirectory(_directory);

            // CreateNew is the exclusion: two processes deciding together will both
            // reach this call, and only one of them can succeed.
            using var stream = new FileStream(
                path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var writer = new StreamWriter(stream);
            // Only the number is written; ReadOwner trims it and parses it, and deletes the file
            // if it is not a number.
            writer.Write(_processId);
        }
        catch (IOException)
        {
            // Lost the race: the file is there, and whose it is decides the answer.
            var owner = ReadOwner(path);
            // A file that exists but cannot be read gives null and counts as a lost race. A file
            // this process wrote earlier counts as still held.
            if (owner != _processId)
            {
                return false;
            }
        }

        lock (_sync)
        {
            // This is recorded only after the file is ours, so Dispose never deletes a file held
            // by another process.
            _held.Add(workspaceId);
        }
        return true;
    }

    public void Release(Guid workspaceId)
    {
        // The workspace is forgotten even if the delete fails; a leftover file is later removed as
        // stale by GetOwner.
        lock (_sync)
        {
            _held.Remove(workspaceId);
        }

        // Only what this process wrote: an owner recorded by somebody else is not an
        // owner it should be erasing.
        var path = PathFor(workspaceId);
        if (ReadOwner(path) == _processId)
        {
            TryDelete(path);
        }
    }

    public void Dispose()
    {
        Guid[] held;
        lock (_sync)
        {
            // This copies the set because Release changes _held while the loop runs.
            held = _held.ToArray();
        }

        foreach (var workspaceId in held)
        {
            Release(workspaceId);
        }
    }

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, one file name per workspace.
    /// </summary>
    private string PathFor(Guid workspaceId)
        => Path.Combine(_directory, workspaceId.ToString("N"));

    private static int? ReadOwner(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            // A file still being written by another process is held open exclusively, so reading
            // it fails and it counts as unreadable rather than being parsed and deleted.
            if (int.TryParse(File.ReadAllText(path).Trim(), out var owner))
            {
                return owner;
            }

            // Not a number: somebody else's file, or a torn one. It holds nothing.
            TryDelete(path);
            return null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as unowned, so GetOwner reports it as free.
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

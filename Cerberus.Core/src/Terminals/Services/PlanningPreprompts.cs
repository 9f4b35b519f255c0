using Cerberus.Core.Storage;
using Cerberus.Core.Workspaces.Services;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// Writes each terminal's preprompt under the folder for this process.
/// </summary>
/// <remarks>
/// A relaunch writes the same key under a new process id, and nothing clears
/// the old copy until that process exits, so this also sweeps folders for
/// processes that are gone. The per-PID folder keeps one live process from
/// clearing another one's prepromps.
/// </remarks>
internal sealed class PlanningPreprompts : IPlanningPreprompts, IDisposable
{
    private readonly StoragePaths _paths;

    public PlanningPreprompts(StoragePaths paths)
    {
        _paths = paths;
    }

    public async Task<string> SaveAsync(
        string terminalKey,
        string preprompt,
        string? whatToPlan = null,
        CancellationToken ct = default)
    {
        // The key decides the file name under this process's folder, so a second save with the
        // same key replaces the earlier text.
        var file = _paths.PlanningPreprompt(terminalKey);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The sweep runs on every save, so folders left by dead processes are removed the next
        // time any process saves.
        ClearStale(_paths, ProcessLiveness.IsRunningCerberus);

        var content = string.IsNullOrWhiteSpace(whatToPlan)
            ? preprompt
            : preprompt + "\n\n## What to plan\n\n" + whatToPlan;

        await File.WriteAllTextAsync(file, content, ct);
        return file;
    }

    /// <summary>
    /// Removes prepromp folders left behind by processes that are gone.
    /// </summary>
    internal static void ClearStale(StoragePaths paths, Func<int, bool> isRunning)
    {
        foreach (var directory in Directory.EnumerateDirectories(paths.Preprompts))
        {
            // Folders whose names are not numbers are never deleted.
            if (!int.TryParse(Path.GetFileName(directory), out var pid))
            {
                continue;
            }

            // The current process is skipped even if the check would say otherwise, so its own
            // files are kept until Dispose.
            if (pid == Environment.ProcessId || isRunning(pid))
            {
                continue;
            }

            Delete(directory);
        }
    }

    public void Dispose()
    {
        Delete(_paths.PrepromptsFor(Environment.ProcessId));
    }

    private static void Delete(string folder)
    {
        try
        {
            // Errors are swallowed so a folder that is locked or already gone does not stop the
            // sweep or shutdown.
            Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

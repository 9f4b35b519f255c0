using System.Collections.Concurrent;

namespace Cerberus.Core.Persistence;

/// <summary>
/// In-process gates, one per database file, serializing each repository's
/// open-and-run. Static, so every window in the process shares them; across
/// processes the open's file lock takes over (LiteDB's own transaction lock is
/// in-process memory only). Callers release in a finally, so a throwing
/// operation can't strand a gate.
/// </summary>
internal static class DatabaseGates
{
    /// <summary>
    /// Keyed by full path, so relative and absolute spellings of the same file share one gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(
        // Windows and macOS resolve paths case-insensitively; Linux keeps case-distinct paths apart.
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Each gate admits one holder at a time; GetOrAdd may build a spare semaphore under a race,
    /// but only one is ever stored and returned.
    /// </summary>
    public static SemaphoreSlim For(string databasePath) =>
        Gates.GetOrAdd(Path.GetFullPath(databasePath), _ => new SemaphoreSlim(1, 1));
}

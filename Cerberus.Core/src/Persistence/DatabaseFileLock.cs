namespace Cerberus.Core.Persistence;

/// <summary>
/// An OS-level, exclusive lock on the database file, held for one connection.
/// Taken around every open, so transactions are serialized across processes
/// (LiteDB's own transaction lock is in-process memory).
/// </summary>
internal static class DatabaseFileLock
{
    /// <summary>
    /// Held windows stay well under this, so waiting attempts succeed once the
    /// holder moves on.
    /// </summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    private static readonly TimeSpan FirstRetry = TimeSpan.FromMilliseconds(5);

    private static readonly TimeSpan LongestRetry = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Acquires with a short, doubling backoff until <paramref name="timeout"/>.
    /// Returns the held lock as a disposable, a no-op disposable when the lock
    /// file's directory is missing, or null when the lock can't be acquired in time.
    /// </summary>
    public static IDisposable? TryAcquire(string databasePath, TimeSpan timeout)
    {
        // The lock lives in a sibling file so it never touches the database file LiteDB itself
        // opens.
        var lockPath = databasePath + ".lock";
        var deadline = DateTime.UtcNow + timeout;
        // Backoff runs 5, 10, 20, 40, 80, then stays at 100 ms per attempt until the deadline.
        var pause = FirstRetry;
        while (true)
        {
            try
            {
                // FileShare.None makes the open fail with IOException while any other handle holds
                // the file; disposing the stream releases the lock.
                return new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (DirectoryNotFoundException)
            {
                // The data directory is missing: proceed unlocked rather than fail the open.
                return NoLock.Instance;
            }
            catch (IOException) when (DateTime.UtcNow + pause < deadline)
            {
                // Another process holds the lock: wait briefly and retry.
                Thread.Sleep(pause);
                // Doubles the pause but caps it at LongestRetry, so a long wait polls at most
                // every 100 ms.
                pause = pause + pause < LongestRetry ? pause + pause : LongestRetry;
            }
            catch (IOException)
            {
                // No chance of acquiring in time.
                return null;
            }
        }
    }

    /// <summary>Handed out where the lock file's directory is missing: an unlocked session.</summary>
    private sealed class NoLock : IDisposable
    {
        /// <summary>
        /// Stateless, so a single shared instance serves every unlocked open.
        /// </summary>
        public static readonly NoLock Instance = new();

        public void Dispose() { }
    }
}

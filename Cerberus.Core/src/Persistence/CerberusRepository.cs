/*
 * Base class for LiteDB repositories that turns each operation into one short-lived, serialized
 * database session. A call waits on a semaphore shared per file path, then on a thread-pool thread
 * takes the cross-process file lock, opens the file, runs the OnDatabaseOpened hook, runs the
 * operation and disposes everything. Every failure is logged and replaced by the caller's fallback
 * value rather than thrown. This covers lock timeout, open errors, a collection that cannot be
 * obtained and exceptions from the operation. _lastOpenFailed records whether the latest
 * lock-and-open attempt failed and is exposed as IsAvailable.
 */
using LiteDB;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Repository that persists to LiteDB.
///
/// Concurrency model: each operation opens the database file, runs, and disposes the
/// connection. The file is never held open between calls. Operations serialize in-process
/// through a per-file <see cref="SemaphoreSlim"/> (shared across repository instances) and
/// across processes through <see cref="DatabaseFileLock"/>.
/// </summary>
public abstract class CerberusRepository<T> where T : class
{
    protected readonly ILogger _logger;
    private readonly string _databasePath;
    private readonly string _collectionName;
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Volatile because it is written on Task.Run threads and read through IsAvailable from other
    /// threads.
    /// </summary>
    private volatile bool _lastOpenFailed;

    /// <summary>
    /// CerberusDatabase.DefaultPath tries to create the app data directory and points at
    /// cerberus.db inside it.
    /// </summary>
    protected CerberusRepository(ILogger logger, string? collectionName = null)
        : this(logger, CerberusDatabase.DefaultPath(logger), collectionName)
    {
    }

    protected CerberusRepository(ILogger logger, string databasePath, string? collectionName)
    {
        LiteDbMapping.EnsureConfigured();
        _logger = logger;
        // A null name falls back to the type name; for example, T = AgentSession gives
        // "AgentSession".
        _collectionName = collectionName ?? typeof(T).Name;
        _databasePath = databasePath;
        // The gate is looked up by path, so repositories on the same file wait on the same
        // semaphore.
        _gate = DatabaseGates.For(databasePath);
    }
    
    private LiteDatabase? GetDatabase()
    {
        LiteDatabase? db = null;
        try
        {
            db = new LiteDatabase(_databasePath);
            // The hook runs inside the try, so an exception it throws disposes the connection and
            // marks the open as failed.
            OnDatabaseOpened(db);
            _lastOpenFailed = false;
            return db;
        }
        catch (Exception ex)
        {
            // The null check handles a LiteDatabase constructor that throws before `db` is
            // assigned.
            db?.Dispose();
            _lastOpenFailed = true;
            _logger.LogError(ex, "Failed to open LiteDB at {Path}", _databasePath);
            return null;
        }
    }

    /// <summary>
    /// Called after database is successfully opened. Override to create indexes.
    /// </summary>
    protected virtual void OnDatabaseOpened(LiteDatabase db)
    {
    }

    protected ILiteCollection<T>? GetCollection(LiteDatabase db)
    {
        try
        {
            // A null result here makes ExecuteAsync return the fallback without running the
            // operation.
            return db.GetCollection<T>(_collectionName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get collection {Collection}", _collectionName);
            return null;
        }
    }

    protected Task<TResult?> ExecuteAsync<TResult>(
        Func<ILiteCollection<T>, TResult> operation,
        TResult? fallbackValue = default)
    {
        return ExecuteWithDatabaseAsync(db =>
        {
            var collection = GetCollection(db);
            if (collection == null)
                return fallbackValue;

            return operation(collection);
        }, fallbackValue);
    }

    protected Task ExecuteAsync(Action<ILiteCollection<T>> operation)
    {
        // The value is always null; callers of this overload only await completion.
        return ExecuteWithDatabaseAsync<object?>(db =>
        {
            var collection = GetCollection(db);
            if (collection != null)
                operation(collection);
            return null;
        });
    }

    protected async Task<TResult?> ExecuteWithDatabaseAsync<TResult>(
        Func<LiteDatabase, TResult> operation,
        TResult? fallbackValue = default)
    {
        // Waits with no timeout or cancellation. Taking the in-process gate first means only one
        // caller per file in this process competes for the file lock at a time.
        await _gate.WaitAsync();
        try
        {
            // Moves the synchronous LiteDB work off the caller's thread.
            return await Task.Run(() =>
            {
                try
                {
                    // Acquiring before opening means the open, the operation, and the
                    // dispose all run under one lock.
                    using var fileLock = DatabaseFileLock.TryAcquire(_databasePath, LockTimeout);
                    // A null lock means the wait hit LockTimeout.
                    if (fileLock is null)
                    {
                        // The repository is marked unavailable even though no open was attempted.
                        _lastOpenFailed = true;
                        _logger.LogError(
                            "Another Cerberus window held the database at {Path} for longer than {Timeout}",
                            _databasePath, LockTimeout);
                        return fallbackValue;
                    }

                    var db = GetDatabase();
                    if (db == null)
                        return fallbackValue;

                    using (db)
                    {
                        return operation(db);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from the operation, becomes the fallback and is
                    // not rethrown.
                    _logger.LogError(ex, "Database operation failed");
                    return fallbackValue;
                }
            });
        }
        finally
        {
            // The release always pairs with the WaitAsync above, even when the inner task fails.
            _gate.Release();
        }
    }

    /// <summary>
    /// Upper bound for waiting on the cross-process lock.
    /// </summary>
    protected virtual TimeSpan LockTimeout => DatabaseFileLock.DefaultTimeout;

    /// <summary>
    /// Reflects only the latest attempt: a later successful open resets it, and exceptions from an
    /// operation itself leave it unchanged.
    /// </summary>
    public bool IsAvailable => !_lastOpenFailed;
}

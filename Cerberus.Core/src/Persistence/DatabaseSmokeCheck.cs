using LiteDB;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Post-update proof that the database opens: the updated build must be able
/// to open the existing file. Read-only, so the check itself never changes it.
/// </summary>
internal sealed class DatabaseSmokeCheck : ISmokeCheck
{
    private readonly string _databasePath;

    public DatabaseSmokeCheck(ILogger<DatabaseSmokeCheck> logger)
        : this(CerberusDatabase.DefaultPath(logger)) { }

    internal DatabaseSmokeCheck(string databasePath)
    {
        _databasePath = databasePath;
    }

    public string Name => "cerberus/database";

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Takes the same in-process gate as the repositories, so the check never overlaps a
        // repository's open in this process.
        var gate = DatabaseGates.For(_databasePath);
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A missing file means startup never created it; failing here stops LiteDB's open from
            // creating an empty database and passing.
            if (!File.Exists(_databasePath))
                throw new FileNotFoundException("The Cerberus database was not created at startup", _databasePath);

            // Holds the lock for the whole open, like every repository open.
            using (DatabaseFileLock.TryAcquire(_databasePath, DatabaseFileLock.DefaultTimeout)
                   ?? throw new IOException("Another Cerberus window is holding the database"))
            {
                // ReadOnly keeps LiteDB from writing to the file during the check.
                var connection = new ConnectionString { Filename = _databasePath, ReadOnly = true };
                using var db = new LiteDatabase(connection);
                // Listing collections forces a real read of the file, not just a successful
                // constructor call.
                db.GetCollectionNames().ToList();
            }
        }
        finally
        {
            gate.Release();
        }
    }
}

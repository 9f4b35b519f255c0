using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Persistence;

/// <summary>
/// Shared LiteDB file locations and open-connection helpers used by all repositories.
/// </summary>
internal static class CerberusDatabase
{
    /// <summary>
    /// File name of the settings database, which is shared across windows.
    /// </summary>
    public const string SettingsFileName = "settings.db";

    /// <summary>
    /// Per-user app data directory (<c>%LOCALAPPDATA%\Cerberus</c> on Windows).
    /// </summary>
    public static string AppDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Cerberus");

    /// <summary>
    /// Connection string for the shared settings database, opened with LiteDB's
    /// <c>Connection=shared</c> mode.
    /// </summary>
    public static string SharedSettingsConnection(string directory)
    {
        try
        {
            // A failure here is deliberately ignored; opening the database will report the problem
            // instead.
            Directory.CreateDirectory(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Ignored: the connection string is returned regardless.
        }

        // The path is quoted so directories containing semicolons or spaces do not break the
        // connection string.
        return $"Filename=\"{Path.Combine(directory, SettingsFileName)}\";Connection=shared";
    }

    public static string DefaultPath(ILogger logger)
    {
        var path = AppDataDirectory;

        // Creation failure only logs; the path is still returned, and a later open fails and marks
        // the repository unavailable.
        if (!Directory.Exists(path))
        {
            try
            {
                Directory.CreateDirectory(path);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to create app data directory at {Path}", path);
            }
        }

        return Path.Combine(path, "cerberus.db");
    }
}

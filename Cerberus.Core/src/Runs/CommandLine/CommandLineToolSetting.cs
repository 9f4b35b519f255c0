namespace Cerberus.Core.Runs.CommandLine;

/// <summary>
/// Deliberately empty: the entry being present is what matters.
/// </summary>
public sealed record CommandLineToolSetting;

/// <summary>
/// Where the running executable lives.
/// </summary>
public static class ExecutablePath
{
    /// <summary>
    /// The executable to point agents at. When <c>$APPIMAGE</c> is set it names the running image;
    /// otherwise the process path is used.
    /// </summary>
    public static string? Current()
    {
        // Inside an AppImage the process path points into a temporary mount that disappears when
        // the app exits, so the image file itself is named instead.
        string? appImage = Environment.GetEnvironmentVariable("APPIMAGE");
        if (!string.IsNullOrEmpty(appImage))
        {
            return appImage;
        }

        // May be null when the process path cannot be determined.
        return Environment.ProcessPath;
    }
}

namespace Cerberus.Core.Diagnostics;

/// <summary>
/// The issue description assembled from a user's words and the environment - one
/// shape for every kind of report, kept pure so the shape is testable apart from
/// whatever collects the inputs.
/// </summary>
public static class IssueReportText
{
    /// <summary>
    /// The description to send, the user's words first, then the environment they
    /// were in.
    /// </summary>
    public static string Compose(string description, string version, string operatingSystem, string architecture)
    {
        // The description is trimmed so a blank line always separates it from the version and
        // platform lines, e.g. "Crash\n\nCerberus 1.2\nLinux (x64)".
        return $"{description.Trim()}\n\nCerberus {version}\n{operatingSystem} ({architecture})";
    }
}

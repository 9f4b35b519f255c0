// Stand-in for outside code (Mythetech.Platform.Sdk diagnostics models): a user's bug report.
namespace Mythetech.Platform.Sdk.Diagnostics.Models;

public enum BugSeverity { User, Low, Medium, High, Critical }

public sealed class BugReport
{
    public BugSeverity Severity { get; init; } = BugSeverity.User;
    public string Description { get; init; } = string.Empty;
    public List<BugReportImage>? Images { get; init; }
}

public sealed class BugReportImage
{
    public string FileName { get; init; } = string.Empty;
    public string ContentType { get; init; } = "application/octet-stream";
    public Stream Content { get; init; } = Stream.Null;
}

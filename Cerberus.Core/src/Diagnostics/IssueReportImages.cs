namespace Cerberus.Core.Diagnostics;

/// <summary>
/// Validation limits for the image attachments an issue report carries.
/// </summary>
public static class IssueReportImages
{
    /// <summary>The most a single report carries.</summary>
    public const int MaxCount = 3;

    /// <summary>The most one image may be, in megabytes.</summary>
    public const int MaxMegabytes = 5;

    /// <summary>The most one image may be, in bytes.</summary>
    public const long MaxBytes = MaxMegabytes * 1024L * 1024L;

    /// <summary>
    /// The content type for an attachable image, or null when the file is not one -
    /// the extension, not the caller's word for it, decides.
    /// </summary>
    public static string? ContentTypeFor(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        _ => null,
    };
}

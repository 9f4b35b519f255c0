// Stand-in for outside code (Mythetech.Platform.Sdk diagnostics): the platform server can't be reached, so every
// report that would be sent is written to a local outbox folder instead.
using System.Text.Json;

namespace Mythetech.Platform.Sdk.Diagnostics;

public static class PlatformOutbox
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly Lock AppendLock = new();

    /// <summary><c>~/.cerberus-outbox</c>, read from the user profile on every use.</summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cerberus-outbox");

    /// <summary>A new, unique folder <c>&lt;root&gt;/&lt;kind&gt;/&lt;timestamp&gt;</c>.</summary>
    public static string NewFolder(string kind) =>
        Directory.CreateDirectory(Path.Combine(Root, kind, Stamp())).FullName;

    /// <summary>Writes one report as <c>&lt;root&gt;/&lt;kind&gt;/&lt;timestamp&gt;.json</c> and returns its path.</summary>
    public static string WriteJson(string kind, object report)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, kind)).FullName;
        var path = Path.Combine(folder, Stamp() + ".json");
        File.WriteAllText(path, JsonSerializer.Serialize(report, Json));
        return path;
    }

    /// <summary>Appends one JSON line to <c>&lt;root&gt;/&lt;kind&gt;/&lt;yyyy-MM-dd&gt;.jsonl</c>.</summary>
    public static void AppendLine(string kind, object entry)
    {
        var line = JsonSerializer.Serialize(entry) + Environment.NewLine;
        lock (AppendLock)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Root, kind)).FullName;
            File.AppendAllText(Path.Combine(folder, DateTime.UtcNow.ToString("yyyy-MM-dd") + ".jsonl"), line);
        }
    }

    private static string Stamp() => $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Guid.NewGuid().ToString("N")[..6]}";
}

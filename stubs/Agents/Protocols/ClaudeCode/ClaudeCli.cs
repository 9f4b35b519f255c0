// Stand-in for outside code (Mythetech.Agents Claude Code protocol): finding and probing the `claude` CLI, and reading its transcripts.
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Mythetech.Agents.Protocols.ClaudeCode;

/// <param name="Installed">The CLI was found and answered <c>--version</c>.</param>
/// <param name="Ready">Installed and logged in.</param>
public sealed record ClaudeCliStatus(bool Installed, bool Ready, string? Version = null, string? AuthMethod = null, string? Path = null);

public interface IClaudeCliStatusProvider
{
    /// <summary>Probes the CLI at <paramref name="cliPath"/>, or the one found on PATH when null.</summary>
    Task<ClaudeCliStatus> GetStatusAsync(string? cliPath, CancellationToken cancellationToken = default);
}

internal sealed class ClaudeCliStatusProvider : IClaudeCliStatusProvider
{
    public async Task<ClaudeCliStatus> GetStatusAsync(string? cliPath, CancellationToken cancellationToken = default)
    {
        var path = await ClaudeCli.FindAsync(cliPath, cancellationToken);
        if (path is null)
            return new ClaudeCliStatus(false, false);

        var version = await ClaudeCli.RunAsync(path, ["--version"], null, null, TimeSpan.FromSeconds(15), cancellationToken);
        if (version.ExitCode != 0)
            return new ClaudeCliStatus(false, false, Path: path);
        var number = Regex.Match(version.Output, @"\d+(\.\d+)+").Value;

        // `auth status` answers one JSON object: {"loggedIn": bool, "authMethod": "..."}; non-zero exit when logged out.
        var auth = await ClaudeCli.RunAsync(path, ["auth", "status"], null, null, TimeSpan.FromSeconds(15), cancellationToken);
        bool loggedIn = false;
        string? method = null;
        try
        {
            using var doc = JsonDocument.Parse(auth.Output);
            loggedIn = doc.RootElement.TryGetProperty("loggedIn", out var l) && l.ValueKind == JsonValueKind.True;
            method = doc.RootElement.TryGetProperty("authMethod", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        }
        catch (JsonException)
        {
        }
        return new ClaudeCliStatus(true, loggedIn && auth.ExitCode == 0, number.Length > 0 ? number : version.Output.Trim(), method, path);
    }
}

/// <summary>Finding and running the CLI.</summary>
internal static class ClaudeCli
{
    private static string? _loginShellPath;

    /// <summary>The configured path (or name on PATH), else <c>claude</c> on PATH, else on the PATH the login shell's profile sets.</summary>
    public static async Task<string?> FindAsync(string? configured, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(configured))
        {
            configured = configured.Trim();
            if (configured.Contains(System.IO.Path.DirectorySeparatorChar) || configured.Contains('/'))
                return File.Exists(configured) ? System.IO.Path.GetFullPath(configured) : null;
            return Search(configured, Environment.GetEnvironmentVariable("PATH"))
                   ?? Search(configured, await LoginShellPathAsync(ct));
        }
        return Search("claude", Environment.GetEnvironmentVariable("PATH")) ?? Search("claude", await LoginShellPathAsync(ct));
    }

    private static string? Search(string name, string? pathList)
    {
        foreach (var dir in (pathList ?? "").Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var candidate in OperatingSystem.IsWindows() ? new[] { name + ".exe", name + ".cmd", name } : new[] { name })
            {
                var full = System.IO.Path.Combine(dir, candidate);
                if (File.Exists(full) && (OperatingSystem.IsWindows() || (File.GetUnixFileMode(full) & UnixFileMode.UserExecute) != 0))
                    return full;
            }
        }
        return null;
    }

    private static async Task<string?> LoginShellPathAsync(CancellationToken ct)
    {
        if (_loginShellPath is not null || OperatingSystem.IsWindows())
            return _loginShellPath;
        var shell = Environment.GetEnvironmentVariable("SHELL") is { Length: > 0 } s && File.Exists(s) ? s : "/bin/sh";
        try
        {
            var result = await RunAsync(shell, ["-l", "-c", "printf %s \"$PATH\""], null, null, TimeSpan.FromSeconds(10), ct);
            return _loginShellPath = result.ExitCode == 0 ? result.Output.Trim() : "";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return _loginShellPath = "";
        }
    }

    public sealed record Result(int ExitCode, string Output, string Error);

    /// <summary>Runs the program to its end, feeding <paramref name="input"/> on stdin; killed when the timeout passes.</summary>
    public static async Task<Result> RunAsync(string path, IEnumerable<string> args, string? input, string? workingDirectory,
        TimeSpan timeout, CancellationToken ct)
    {
        using var process = Start(path, args, workingDirectory);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);
        var output = process.StandardOutput.ReadToEndAsync(limit.Token);
        var error = process.StandardError.ReadToEndAsync(limit.Token);
        try
        {
            try
            {
                if (input is not null)
                    await process.StandardInput.WriteAsync(input.AsMemory(), limit.Token);
                process.StandardInput.Close();
            }
            catch (IOException)
            {
                // The program ended without reading its input; its exit code and output say why.
            }
            await process.WaitForExitAsync(limit.Token);
            return new Result(process.ExitCode, await output, await error);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            if (ct.IsCancellationRequested) throw;
            throw new TimeoutException($"{System.IO.Path.GetFileName(path)} did not finish within {timeout.TotalSeconds:0} seconds.");
        }
    }

    public static Process Start(string path, IEnumerable<string> args, string? workingDirectory)
    {
        var info = new ProcessStartInfo(path)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = new UTF8Encoding(false),
            WorkingDirectory = workingDirectory ?? Environment.CurrentDirectory,
        };
        // The CLI names its transcript folder after the logical working directory, which is what PWD carries.
        info.Environment["PWD"] = info.WorkingDirectory;
        foreach (var arg in args)
            info.ArgumentList.Add(arg);
        return Process.Start(info) ?? throw new InvalidOperationException($"{path} could not be started.");
    }
}

/// <summary>One line of a CLI transcript: a user or assistant message, a tool use or its result.</summary>
public sealed record ClaudeTranscriptLine(string Type, string? Uuid, DateTimeOffset? Timestamp, string? Text,
    string? Id = null, string? Name = null, string? Command = null, string? Output = null, bool IsError = false);

/// <summary>
/// The CLI keeps each conversation as JSON lines at <c>~/.claude/projects/&lt;working directory, every
/// character other than a letter or digit turned into '-'&gt;/&lt;session id&gt;.jsonl</c>.
/// </summary>
public sealed class ClaudeTranscriptReader
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public static string GetTranscriptPath(string workingDirectory, string sessionId)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folder = Regex.Replace(System.IO.Path.GetFullPath(workingDirectory).TrimEnd('/', '\\'), "[^A-Za-z0-9]", "-");
        return System.IO.Path.Combine(home, ".claude", "projects", folder, sessionId + ".jsonl");
    }

    /// <summary>The last <paramref name="limit"/> readable lines of the conversation; empty when there is none.</summary>
    public async Task<IReadOnlyList<ClaudeTranscriptLine>> ReadAsync(string workingDirectory, string sessionId, int limit,
        CancellationToken cancellationToken = default)
    {
        var path = GetTranscriptPath(workingDirectory, sessionId);
        if (!File.Exists(path))
            return [];
        var lines = new List<ClaudeTranscriptLine>();
        foreach (var line in await File.ReadAllLinesAsync(path, cancellationToken))
        {
            try
            {
                if (line.Length > 0 && JsonSerializer.Deserialize<ClaudeTranscriptLine>(line, Json) is { Type: not null } parsed)
                    lines.Add(parsed);
            }
            catch (JsonException)
            {
            }
        }
        return lines.Count > limit ? lines[^limit..] : lines;
    }
}

// Stand-in for outside code (Mythetech.Framework shell): runs real processes and quotes arguments.
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Mythetech.Framework.Infrastructure.Shell;

/// <summary>
/// A process to run. With <see cref="UseShell"/> (the default) the command line goes through <c>/bin/sh -c</c>
/// (<c>cmd.exe /c</c> on Windows); otherwise <see cref="Command"/> is started directly.
/// </summary>
public sealed record ShellCommand
{
    public string Command { get; init; } = "";
    /// <summary>Raw argument text, read by the shell when <see cref="UseShell"/> is set.</summary>
    public string Arguments { get; init; } = "";
    /// <summary>Separate arguments; each reaches the program whole.</summary>
    public IReadOnlyList<string>? ArgumentList { get; init; }
    public string? WorkingDirectory { get; init; }
    public bool UseShell { get; init; } = true;
    /// <summary>Zero or negative: no limit.</summary>
    public TimeSpan Timeout { get; init; }

    public ShellCommand WithArgumentList(IEnumerable<string> arguments) => this with { ArgumentList = arguments.ToList(), Arguments = "" };
    public ShellCommand WithArguments(string arguments) => this with { Arguments = arguments, ArgumentList = null };
    public ShellCommand WithWorkingDirectory(string directory) => this with { WorkingDirectory = directory };
}

public sealed record ShellResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Success => ExitCode == 0;
}

public interface IShellExecutor
{
    Task<ShellResult> ExecuteAsync(ShellCommand command, CancellationToken ct = default);
}

public sealed class ShellExecutor(ILogger<ShellExecutor> logger) : IShellExecutor
{
    public async Task<ShellResult> ExecuteAsync(ShellCommand command, CancellationToken ct = default)
    {
        var start = new ProcessStartInfo
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        if (!string.IsNullOrEmpty(command.WorkingDirectory)) start.WorkingDirectory = command.WorkingDirectory;

        if (command.UseShell)
        {
            var arguments = command.ArgumentList is { } list ? string.Join(' ', list.Select(ShellQuoting.QuotePlatform)) : command.Arguments;
            var line = string.IsNullOrEmpty(arguments) ? command.Command : $"{command.Command} {arguments}";
            start.FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh";
            start.ArgumentList.Add(OperatingSystem.IsWindows() ? "/c" : "-c");
            start.ArgumentList.Add(line);
        }
        else
        {
            start.FileName = command.Command;
            if (command.ArgumentList is { } list) foreach (var argument in list) start.ArgumentList.Add(argument);
            else start.Arguments = command.Arguments;
        }

        logger.LogDebug("Running {Command} in {Directory}", command.Command, command.WorkingDirectory);
        using var process = Process.Start(start) ?? throw new InvalidOperationException($"{command.Command} could not be started");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = process.StandardError.ReadToEndAsync(CancellationToken.None);

        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        if (command.Timeout > TimeSpan.Zero) limit.CancelAfter(command.Timeout);
        try
        {
            await process.WaitForExitAsync(limit.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            ct.ThrowIfCancellationRequested();
            // A timeout hands back the command's own cancellation, as its callers expect.
            throw new OperationCanceledException($"{command.Command} did not finish within {command.Timeout}", limit.Token);
        }
        return new ShellResult(process.ExitCode, await output, await error);
    }
}

public static class ShellQuoting
{
    /// <summary>Quotes for a POSIX shell: single quotes, with embedded single quotes escaped.</summary>
    public static string Quote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    /// <summary>Quotes for the Windows command line (CommandLineToArgvW rules).</summary>
    public static string QuoteWindows(string value)
    {
        var quoted = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in value)
        {
            if (c == '\\') { backslashes++; continue; }
            quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return quoted.Append('\\', backslashes * 2).Append('"').ToString();
    }

    public static string QuotePlatform(string value) => OperatingSystem.IsWindows() ? QuoteWindows(value) : Quote(value);
}

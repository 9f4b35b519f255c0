using Cerberus.Core.Settings;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Editor.Services;

internal sealed class EditorLauncher : IEditorLauncher
{
    /// <summary>
    /// Applied to each launch; a hung editor command is abandoned after this.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

    private readonly IShellExecutor _shell;
    private readonly ISettingsProvider _settings;
    private readonly ILogger<EditorLauncher> _logger;

    public EditorLauncher(IShellExecutor shell, ISettingsProvider settings, ILogger<EditorLauncher> logger)
    {
        _shell = shell;
        _settings = settings;
        _logger = logger;
    }

    public async Task<bool> OpenAsync(string folder, CancellationToken ct = default)
    {
        // Null settings or an unset command yield null, so nothing is launched.
        var line = EditorCommand.Build(
            _settings.GetSettings<GeneralSettings>()?.EditorCommand,
            folder);

        // False without logging: no editor configured is an expected state, not a failure.
        if (line is null)
            return false;

        try
        {
            var result = await _shell.ExecuteAsync(CommandFor(line), ct);

            // A nonzero exit is reported with its stderr but never thrown.
            if (result.Success)
                return true;

            _logger.LogWarning(
                "The editor command exited with {ExitCode}: {Error}",
                result.ExitCode,
                result.StandardError);

            return false;
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // `Timeout` makes Execute hand its cancellation token back, so this
            // is a timeout rather than a caller abandoning the request
            _logger.LogWarning(ex, "The editor command timed out");
            // Caller cancellation is excluded by the filter and propagates instead of returning
            // false.
            return false;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The editor command could not start");
            // Cancellation is excluded here so a caller's cancel still propagates.
            return false;
        }
    }

    /// <summary>
    /// Non-Windows hands the line through unchanged; Windows wraps it for cmd.
    /// </summary>
    private static ShellCommand CommandFor(string line)
    {
        // Windows resolves VS Code as code.cmd, which create-process cannot
        // launch. Hand the whole line to cmd; the folder is still passed
        // through {path}, not constructed in the app.
        if (!OperatingSystem.IsWindows())
            return new ShellCommand { Command = line, Timeout = Timeout };

        // `/s` keeps a quoted path that itself starts with a quote from having
        // its outer quotes stripped and its contents re-parsed
        return new ShellCommand
        {
            Command = "cmd.exe",
            Arguments = $"/s /c \"{line}\"",
            UseShell = false,
            Timeout = Timeout
        };
    }
}

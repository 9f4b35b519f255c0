using Microsoft.Extensions.Logging;
using Porta.Pty;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// Spawns terminals through porta-pty, running everything through a login shell.
/// </summary>
internal sealed class PtyTerminalService : IPtyTerminalService
{
    private readonly ILoggerFactory _loggerFactory;

    public PtyTerminalService(ILoggerFactory loggerFactory)
    {
        _loggerFactory = loggerFactory;
    }

    public async Task<IPtyTerminal> StartAsync(
        string workingDirectory,
        string command,
        int cols,
        int rows,
        IReadOnlyDictionary<string, string>? environment = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(workingDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(command);

        // Commands run through the login shell rather than being exec'd
        // directly, so the script sees the operator's shell setup and the same
        // path agents use when a person runs them.
        var wrapped = LoginShell.Wrap(command);

        // The PTY starts the child with no environment at all, which strands a
        // launched CLI without HOME or PATH. Start from the host environment,
        // then overlay what the caller provides.
        var mergedEnvironment = LoginShell.BuildEnvironment();

        // Caller entries are applied last, so they replace the values BuildEnvironment set.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
        {
            mergedEnvironment[key] = value;
        }

        var connection = await PtyProvider.SpawnAsync(new PtyOptions
        {
            App = wrapped.App,
            CommandLine = wrapped.CommandLine,
            VerbatimCommandLine = wrapped.Verbatim,
            Cwd = workingDirectory,
            Cols = Math.Max(cols, 1),
            Rows = Math.Max(rows, 1),
            Environment = mergedEnvironment,
            Name = "xterm-256color",
        }, ct);

        var logger = _loggerFactory.CreateLogger<PtyTerminal>();
        logger.LogInformation("Started PTY {Pid} in {Directory}", connection.Pid, workingDirectory);
        // The full command is logged only at debug level, while start and directory are at
        // information level.
        logger.LogDebug("PTY {Pid} runs '{Command}'", connection.Pid, command);

        return new PtyTerminal(connection, logger);
    }
}

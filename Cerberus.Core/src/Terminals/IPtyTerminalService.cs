/*
 * Launches a command in a working directory at a given size, with optional environment variables,
 * and returns its IPtyTerminal handle.
 */
namespace Cerberus.Core.Terminals;

/// <summary>
/// Starts pseudo-terminal processes.
/// </summary>
public interface IPtyTerminalService
{
    Task<IPtyTerminal> StartAsync(
        string workingDirectory,
        string command,
        int cols,
        int rows,
        IReadOnlyDictionary<string, string?>? environment = null,
        CancellationToken ct = default);
}

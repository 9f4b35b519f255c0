namespace Cerberus.Core.Terminals;

/// <summary>
/// The host's handle on one terminal, whichever side of the line it is served from:
/// the desktop's one inside the window, or a
/// daemon's one it keeps running with no client watching it.
///
/// Attach, resize, send input and exit status go through this, so a terminal changes
/// who hosts it without changing any of its callers. Routing, however, stays with
/// the caller: a start has to know where the request goes before it can answer, and
/// folding that back into one object would reintroduce the "guess which host holds
/// it" problem <see cref="ITerminalHost"/> exists to remove.
/// </summary>
public interface IHostedTerminal
{
    /// <summary>The key it is addressed by — the task it was started for.</summary>
    string Key { get; }

    /// <summary>What the process exited with, once it has. Null while it is running.</summary>
    Task<int?> Exited { get; }

    /// <summary>
    /// A new reader for the output. Each caller gets its own — see
    /// <see cref="TerminalAttachment"/> — so restarting the ANSI feed does not
    /// cut off one already draining.
    /// </summary>
    TerminalAttachment Attach();

    /// <summary>Sends input to the process, as if typed.</summary>
    Task WriteAsync(string data, CancellationToken ct = default);

    /// <summary>Resizes the terminal.</summary>
    void Resize(int cols, int rows);
}

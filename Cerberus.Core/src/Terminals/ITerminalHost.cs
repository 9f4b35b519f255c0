namespace Cerberus.Core.Terminals;

/// <summary>
/// Who decides which terminals a process hosts, and where each one is hosted.
///
/// A terminal is one <see cref="IHostedTerminal"/>, however it is hosted — inside
/// the desktop's own process, or on the local service's. Everything above this
/// line — attach, resize, input, exit status — is that interface's concern and does
/// not change when the host underneath it does.
///
/// Starting and finding are separate, and every caller says which it wants, so no
/// caller has to hand-write a "reconnect else start" fallback.
/// </summary>
public interface ITerminalHost
{
    /// <summary>
    /// The running terminal for <paramref name="key"/> on whichever host holds it,
    /// or null.
    ///
    /// Null means "unknown", not "not running": a host this process needs that is
    /// not connected is skipped rather than assumed empty.
    /// </summary>
    IHostedTerminal? Find(string key);

    /// <summary>
    /// Starts (or returns) the terminal for <paramref name="key"/>.
    /// </summary>
    Task<IHostedTerminal> StartAsync(
        string key,
        TerminalLaunch launch,
        int cols,
        int rows,
        CancellationToken ct = default);

    /// <summary>Stops the terminal, on whichever host holds it. A no-op for an unknown key.</summary>
    Task StopAsync(string key);
}

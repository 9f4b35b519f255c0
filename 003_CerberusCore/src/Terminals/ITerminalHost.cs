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


/// <summary>What to attach to a new terminal.</summary>
/// <param name="WorkingDirectory">The worktree it should run in.</param>
/// <param name="Shell">
/// The command, joined exactly as Unterminal's <c>LinuxPtyProcess</c> joins wsl
/// arguments (terminal-service.md §3.2): no escaping, because this string crosses
/// one process boundary as data rather than through a shell's own parser.
/// </param>
/// <param name="Environment">
/// Variables for the shell, overriding what it would inherit. The caller holds these
/// rather than letting the other side read them from its own environment: a terminal
/// hosted remotely never saw this process's environment, and says so rather than
/// guessing.
/// </param>
public sealed record TerminalLaunch(
    string WorkingDirectory,
    string Shell,
    IReadOnlyDictionary<string, string?> Environment);


/// <summary>
/// One reader's view of a terminal's output.
///
/// A fresh channel per attach, rather than one shared queue: with one queue, whichever
/// reader got there first would keep starving the other.
/// The count is the number of keystrokes this reader has produced and the server
/// has received since launch, so a reader detecting interactivity can tell a
/// keystroke reaction from output that was always going to come.
/// </summary>
public sealed class TerminalAttachment
{
    /// <summary>
    /// inputsSeen is read on demand, so each call sees the current count rather than the count at
    /// attach time.
    /// </summary>
    public TerminalAttachment(System.Threading.Channels.ChannelReader<string> reader, Func<int> inputsSeen)
    {
        Reader = reader;
        InputsSeen = inputsSeen;
    }

    /// <summary>
    /// Belongs to this attachment alone; draining it takes nothing from other readers.
    /// </summary>
    public System.Threading.Channels.ChannelReader<string> Reader { get; }

    /// <summary>
    /// A function rather than a number because the count keeps rising while the reader is open.
    /// </summary>
    public Func<int> InputsSeen { get; }
}

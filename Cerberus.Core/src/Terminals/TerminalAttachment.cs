using System.Threading.Channels;

namespace Cerberus.Core.Terminals;

/// <summary>
/// One client's view of a hosted terminal.
/// </summary>
/// <remarks>
/// Returns the buffered output first, then live output with no gap between
/// them, so a client that attaches late still sees every byte. The buffered
/// portion is a snapshot; live output follows it through the channel.
/// </remarks>
public sealed class TerminalAttachment : IDisposable
{
    private readonly Action<TerminalAttachment> _detach;

    internal TerminalAttachment(string scrollback, Channel<string> output, Action<TerminalAttachment> detach)
    {
        Scrollback = scrollback;
        Channel = output;
        _detach = detach;
    }

    /// <summary>Output produced before this attachment, in order.</summary>
    public string Scrollback { get; }

    /// <summary>Output produced afterwards, in order.</summary>
    public ChannelReader<string> Output => Channel.Reader;

    internal Channel<string> Channel { get; }

    /// <summary>
    /// Dispose goes through the host, which removes the attachment and completes its channel;
    /// calling it twice only completes again.
    /// </summary>
    public void Dispose() => _detach(this);
}

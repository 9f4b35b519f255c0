using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// One hosted terminal and the subscribers watching it.
/// </summary>
/// <remarks>
/// The scrollback buffer means a client that attaches to a terminal started
/// before it mounted still sees everything from launch.
/// </remarks>
internal sealed class HostedTerminal : IHostedTerminal
{
    private readonly IPtyTerminal _process;
    private readonly int _scrollbackLimit;
    private readonly ILogger _logger;
    private readonly Lock _lock = new();
    private readonly StringBuilder _scrollback = new();
    private readonly List<TerminalAttachment> _attachments = [];
    private Task _pump = Task.CompletedTask;
    private bool _ended;

    public HostedTerminal(string key, IPtyTerminal process, int scrollbackLimit, ILogger logger)
    {
        Key = key;
        _process = process;
        _scrollbackLimit = scrollbackLimit;
        _logger = logger;
    }

    public string Key { get; }

    public Task<int?> Exited => _process.Exited;

    public void Start(Func<Task> ended)
    {
        _pump = PumpAsync(ended);
    }

    public TerminalAttachment Attach()
    {
        // Taking the snapshot and joining the list under the same lock as the pump means no chunk
        // is missed or sent twice between the scrollback and the channel.
        using var scope = _lock.EnterScope();

        var channel = Channel.CreateUnbounded<string>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

        var attachment = new TerminalAttachment(_scrollback.ToString(), channel, Detach);

        // A subscriber that attaches after the process exited still gets the
        // final scrollback, in a stream that is already complete.
        if (_ended)
        {
            channel.Writer.TryComplete();
            return attachment;
        }

        _attachments.Add(attachment);
        return attachment;
    }

    public Task WriteAsync(string data, CancellationToken ct = default) => _process.WriteAsync(data, ct);

    public void Resize(int cols, int rows) => _process.Resize(cols, rows);

    private void Detach(TerminalAttachment attachment)
    {
        // Removal happens under the lock so the pump is never iterating the list while it changes;
        // the writer is completed outside the lock.
        using (var scope = _lock.EnterScope())
        {
            _attachments.Remove(attachment);
        }

        attachment.Channel.Writer.TryComplete();
    }

    /// <summary>
    /// Drains the process into the scrollback buffer, then reports the end.
    /// </summary>
    /// <remarks>
    /// Ending happens in a finally block, so subscribers are told even when
    /// the read loop faults. Reporting a dead session as alive would leave a
    /// relaunch guard pointing at a terminal that no longer exists.
    /// </remarks>
    private async Task PumpAsync(Func<Task> ended)
    {
        try
        {
            await foreach (var data in _process.Output.ReadAllAsync())
            {
                // Appending and fanning out under one lock keeps every subscriber's stream in the
                // same order as the scrollback.
                using var scope = _lock.EnterScope();
                Append(data);

                foreach (var attachment in _attachments)
                {
                    // The channels are unbounded, so TryWrite does not drop data while the channel
                    // is open; a slow reader only grows its own queue.
                    attachment.Channel.Writer.TryWrite(data);
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Output pump for terminal {Key} failed", Key);
        }
        finally
        {
            using (var scope = _lock.EnterScope())
            {
                _ended = true;

                foreach (var attachment in _attachments)
                {
                    attachment.Channel.Writer.TryComplete();
                }

                _attachments.Clear();
            }

            // The callback runs after the lock is released, so it can take other locks or publish
            // without holding this one.
            await ended();
        }
    }

    private void Append(string chunk)
    {
        _scrollback.Append(chunk);
        // Keeps only the newest characters. With a limit of 10, a buffer holding 8 that gets 5
        // more has an overflow of 3, so the 3 oldest are removed and 10 remain.
        var overflow = _scrollback.Length - _scrollbackLimit;

        if (overflow > 0)
        {
            // Trimming counts UTF-16 chars, so the cut can fall inside a surrogate pair or an
            // escape sequence.
            _scrollback.Remove(0, overflow);
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _process.DisposeAsync();
        // Disposing the process first completes its output, which lets the pump finish before this
        // await.
        await _pump;
    }
}

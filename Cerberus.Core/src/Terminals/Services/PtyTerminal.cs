using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Porta.Pty;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// Adapts a porta-pty connection to the domain's text streaming model.
/// </summary>
/// <remarks>
/// porta-pty exposes a byte oriented, mutable <see cref="System.IO.Stream"/>
/// contract. Everything downstream works in strings and finite,
/// backpressured streams, so decoding and framing happen once here.
/// </remarks>
internal sealed class PtyTerminal : IPtyTerminal
{
    private const int ReadBufferSize = 4096;

    /// <summary>
    /// Bounds how long shutdown waits for the read loop.
    /// </summary>
    /// <remarks>
    /// What matters here is liveness rather than a clean exit. A read can
    /// stay parked even after the process is killed, and a host waiting on
    /// it would never shut down.
    /// </remarks>
    private static readonly TimeSpan ReadLoopShutdownTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long the read loop may run once the process has exited.
    /// </summary>
    /// <remarks>
    /// A pipe delivers every byte the child wrote before its last
    /// write, so a short read after the exited signal means that final
    /// write raced the signal rather than the pipe going quiet for
    /// good. This bounds the wait for ordinary EOF, which Windows
    /// conpty can withhold even after the process is gone.
    /// </remarks>
    private static readonly TimeSpan ExitDrainGrace = TimeSpan.FromMilliseconds(250);

    private readonly IPtyConnection _connection;
    private readonly ILogger<PtyTerminal> _logger;
    private readonly Task _readLoop;
    /// <summary>
    /// Single reader and single writer fit the shape here: the read loop writes and one consumer
    /// reads.
    /// </summary>
    private readonly Channel<string> _output = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });
    /// <summary>
    /// Continuations run asynchronously so the PTY's exit event thread does not run subscriber code
    /// inline.
    /// </summary>
    private readonly TaskCompletionSource<int?> _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _readCancellation = new();
    private bool _disposed;

    public Guid Id { get; } = Guid.NewGuid();

    /// <param name="connection">A spawned PTY. Ownership passes to this instance.</param>
    public PtyTerminal(IPtyConnection connection, ILogger<PtyTerminal> logger)
    {
        _connection = connection;
        _logger = logger;

        // The handler is attached before the read loop starts, and an exit raised before it was
        // attached is taken from the connection, so the loop's exited check sees the signal however
        // early it comes.
        _connection.ProcessExited += HandleProcessExited;
        if (_connection.WaitForExit(0))
        {
            _exited.TrySetResult(_connection.ExitCode);
        }

        _readLoop = ReadLoopAsync(_readCancellation.Token);
    }

    public ChannelReader<string> Output => _output.Reader;

    public Task<int?> Exited => _exited.Task;

    public async Task WriteAsync(string data, CancellationToken ct = default)
    {
        if (_disposed || _exited.Task.IsCompleted)
        {
            return;
        }

        // Text goes to the PTY as UTF-8, the same encoding the read loop decodes.
        var bytes = Encoding.UTF8.GetBytes(data);

        try
        {
            await _connection.WriterStream.WriteAsync(bytes, ct);
            await _connection.WriterStream.FlushAsync(ct);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // The process can exit between the check above and the write.
            _logger.LogDebug(ex, "Write after the PTY process exited");
        }
    }

    public void Resize(int cols, int rows)
    {
        // Sizes of zero or less are ignored rather than passed to the PTY.
        if (_disposed || _exited.Task.IsCompleted || cols <= 0 || rows <= 0)
        {
            return;
        }

        try
        {
            _connection.Resize(cols, rows);
        }
        catch (InvalidOperationException ex)
        {
            // Resize after exit is a normal race, not a failure.
            _logger.LogDebug(ex, "Resize after the PTY process exited");
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Returns at once on a second call, which Dispose calls from more than one owner need.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Unhooking before the kill means the kill's own exit event does not set an exit code; the
        // exit result becomes null below unless it was already set.
        _connection.ProcessExited -= HandleProcessExited;

        // Cancelling first stops the loop from starting a new read after the current one returns.
        await _readCancellation.CancelAsync();

        // Killing first unblocks a read that is parked waiting for output that
        // will never come.
        try
        {
            _connection.Kill();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "PTY process already exited");
        }

        try
        {
            await _readLoop.WaitAsync(ReadLoopShutdownTimeout);
        }
        catch (TimeoutException)
        {
            // The read can stay parked through killing the process, so
            // shutdown cannot wait for it forever.
            _logger.LogWarning(
                "PTY read loop did not end within {Timeout}", ReadLoopShutdownTimeout);
        }
        catch (OperationCanceledException)
        {
        }

        try
        {
            _connection.Dispose();
        }
        catch (InvalidOperationException ex)
        {
            _logger.LogDebug(ex, "PTY connection already disposed");
        }

        // Completing the output and exit here covers a loop that timed out and is still parked, so
        // consumers are not left waiting.
        _output.Writer.TryComplete();
        _exited.TrySetResult(null);
        _readCancellation.Dispose();
    }

    /// <summary>
    /// Drains the process until the stream ends, or briefly past its exit.
    /// </summary>
    /// <remarks>
    /// A process that finishes returns EOF on Unix, but conpty can leave the
    /// read suspended even after the process is gone, so once the exited
    /// signal arrives each read only gets a short grace period.
    /// </remarks>
    private async Task ReadLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[ReadBufferSize];
        // A single decoder keeps its state across reads, so a UTF-8 character split between two
        // buffers is decoded whole.
        var decoder = Encoding.UTF8.GetDecoder();
        // Sized for the largest decode of a full buffer, so GetChars never runs out of room.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(ReadBufferSize)];

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The read starts before the exit check, so a read issued just before exit still
                // gets the grace period.
                var pending = _connection.ReaderStream.ReadAsync(buffer, ct);

                int read;
                if (_exited.Task.IsCompleted)
                {
                    try
                    {
                        // The timed-out read is abandoned, not cancelled; Dispose's kill and
                        // cancellation end it.
                        read = await pending.AsTask().WaitAsync(ExitDrainGrace);
                    }
                    catch (TimeoutException)
                    {
                        _logger.LogDebug(
                            "PTY read loop gave up draining after exit; the read pipe stayed open");
                        return;
                    }
                }
                else
                {
                    read = await pending;
                }

                // Zero bytes means end of stream.
                if (read <= 0)
                {
                    break;
                }

                var count = decoder.GetChars(buffer, 0, read, chars, 0);
                // A chunk made only of a partial character gives zero chars and is held in the
                // decoder until the next read.
                if (count > 0)
                {
                    _output.Writer.TryWrite(new string(chars, 0, count));
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Expected on dispose.
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            // Reading after process exit or dispose is a normal race.
            _logger.LogDebug(ex, "PTY read loop ended");
        }
        finally
        {
            // The output is always completed, so HostedTerminal's pump ends however the loop
            // stops.
            _output.Writer.TryComplete();
        }
    }

    private void HandleProcessExited(object? sender, PtyExitedEventArgs e)
    {
        _exited.TrySetResult(e.ExitCode);
    }
}

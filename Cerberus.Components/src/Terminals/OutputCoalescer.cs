using System.Text;
using System.Threading.Channels;

namespace Cerberus.Components.Terminals;

/// <summary>
/// Batches PTY output chunks within a short window, so a fast stream — <c>claude</c> in planning or
/// executing — doesn't call <c>WriteAsync</c> once per read. Each call crosses the JS-interop boundary;
/// under heavy streaming that drops keystrokes the terminal sends back and starves user input.
/// </summary>
/// <remarks>
/// A batch is closed when the window elapses, when it reaches the size cap, or when the input completes.
/// Input is unbounded so the synchronous writer never blocks.
/// </remarks>
public sealed class OutputCoalescer
{
    /// <summary>
    /// The cap is counted in chars, not bytes. One chunk can push a batch past it, because the
    /// check runs before each append.
    /// </summary>
    public const int DefaultMaxChars = 32_768;

    /// <summary>
    /// 16 ms is about one frame at 60 Hz.
    /// </summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMilliseconds(16);

    private readonly TimeSpan _window;
    private readonly int _maxChars;

    /// <summary>
    /// Several writers may call TryWrite; only the pump reads.
    /// </summary>
    private readonly Channel<string> _input = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Channel<string> _batches = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = true });

    public OutputCoalescer(TimeSpan? window = null, int? maxChars = null)
    {
        _window = window ?? DefaultWindow;
        _maxChars = maxChars ?? DefaultMaxChars;
        // The pump starts in the constructor and ends only after Complete, at which point Batches
        // completes too.
        Pump = PumpAsync();
    }

    public ChannelReader<string> Batches => _batches.Reader;
    public Task Pump { get; }

    public bool TryWrite(string chunk) => _input.Writer.TryWrite(chunk);

    public void Complete() => _input.Writer.TryComplete();

    private async Task PumpAsync()
    {
        var reader = _input.Reader;
        var buffer = new StringBuilder();

        try
        {
            // Each loop is one batch: the first chunk opens the window and later reads stay inside it.
            while (await reader.WaitToReadAsync())
            {
                buffer.Clear();

                Drain(reader, buffer);

                // Waits for more input only if the first drain left room under the cap.
                if (buffer.Length < _maxChars)
                {
                    // The window starts after the first drain, so a batch waits about 16 ms at
                    // most past its first chunk.
                    using (var windowCancellation = new CancellationTokenSource(_window))
                    {
                        try
                        {
                            // Window expiry throws here; the catch below treats it as a normal end
                            // of the batch.
                            while (buffer.Length < _maxChars && await reader.WaitToReadAsync(windowCancellation.Token))
                            {
                                Drain(reader, buffer);
                            }
                        }
                        catch (OperationCanceledException)
                        {
                        }
                    }
                }

                // A batch can be empty when the input completes during the window, so empty
                // strings are never sent.
                if (buffer.Length > 0)
                {
                    _batches.Writer.TryWrite(buffer.ToString());
                }
            }
        }
        finally
        {
            // Runs on completion or on failure, so readers of Batches always see the end.
            _batches.Writer.TryComplete();
        }
    }

    private void Drain(ChannelReader<string> reader, StringBuilder buffer)
    {
        while (buffer.Length < _maxChars && reader.TryRead(out var chunk))
        {
            buffer.Append(chunk);
        }
    }
}

using System.Threading.Channels;

namespace Cerberus.Core.Terminals;

/// <summary>
/// One pseudo-terminal process and its output.
/// </summary>
public interface IPtyTerminal : IAsyncDisposable
{
    /// <summary>
    /// Fixed for the life of the process.
    /// </summary>
    Guid Id { get; }

    /// <summary>
    /// One shared reader, so two consumers would split the output between them;
    /// IHostedTerminal.Attach gives each its own.
    /// </summary>
    ChannelReader<string> Output { get; }

    /// <summary>What the process exited with, once it has. Null while it is running.</summary>
    Task<int?> Exited { get; }

    /// <summary>Sends input to the process, as if typed.</summary>
    Task WriteAsync(string data, CancellationToken ct = default);

    /// <summary>
    /// cols and rows are character cells, the same units StartAsync takes.
    /// </summary>
    void Resize(int cols, int rows);
}

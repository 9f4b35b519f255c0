using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Orchestration.Services;

/// <summary>
/// The caller awaits Done to learn when the pause has taken effect.
/// </summary>
internal sealed record PauseSession(TaskCompletionSource Done) : LoopEvent;
/// <summary>
/// Handled reports back whether the reopen was acted on, so the sender can tell a no-op from
/// success.
/// </summary>
internal sealed record Reopen(System.Guid TaskId, string Message, TaskCompletionSource<bool> Handled) : LoopEvent;
internal sealed record Drain(TaskCompletionSource Done) : LoopEvent;

/// <summary>
/// A review run: a cancellation scope linked to the loop's stopping token, with its own id.
/// </summary>
internal sealed class ReviewRun : System.IDisposable
{
    private readonly System.Threading.CancellationTokenSource _stop;

    public ReviewRun(System.Threading.CancellationToken loopStopping)
    {
        // Linked, so stopping the loop also cancels every review run without separate bookkeeping.
        _stop = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(loopStopping);
        Id = System.Guid.NewGuid();
    }

    public System.Guid Id { get; }
    public System.Threading.CancellationToken Token => _stop.Token;
    public void Cancel()
    {
        try { _stop.Cancel(); }
        catch (System.ObjectDisposedException) { } // already disposed, e.g. a cancel racing shutdown
    }
    /// <summary>
    /// After Dispose, Cancel swallows the disposed error instead of throwing.
    /// </summary>
    public void Dispose() => _stop.Dispose();
}

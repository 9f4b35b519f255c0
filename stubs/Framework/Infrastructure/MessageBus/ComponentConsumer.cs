// Stand-in for outside code (Mythetech.Framework message bus): component bases that consume one to four message types.
using Microsoft.AspNetCore.Components;

namespace Mythetech.Framework.Infrastructure.MessageBus;

/// <summary>
/// Subscribes each message type on initialization, runs <c>Consume</c> on the renderer's dispatcher and
/// unsubscribes on disposal.
/// </summary>
public abstract class ComponentConsumer<T1> : ComponentBase, IDisposable, IAsyncDisposable
{
    private readonly List<Action> _unsubscribe = [];
    private readonly CancellationTokenSource _disposed = new();
    private bool _subscribed;

    [Inject] protected IMessageBus MessageBus { get; set; } = default!;

    protected abstract Task Consume(T1 message, CancellationToken cancellationToken);

    protected override void OnInitialized()
    {
        if (_subscribed) return;
        _subscribed = true;
        SubscribeAll();
    }

    private protected virtual void SubscribeAll() => Listen<T1>((m, ct) => Consume(m, ct));

    private protected void Listen<T>(Func<T, CancellationToken, Task> consume)
    {
        var relay = new Relay<T>(this, consume);
        MessageBus.Subscribe(relay);
        _unsubscribe.Add(() => MessageBus.Unsubscribe(relay));
    }

    public void Dispose()
    {
        if (_disposed.IsCancellationRequested) return;
        _disposed.Cancel();
        foreach (var unsubscribe in _unsubscribe) unsubscribe();
        _unsubscribe.Clear();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private sealed class Relay<T>(ComponentConsumer<T1> owner, Func<T, CancellationToken, Task> consume) : IConsumer<T>
    {
        public Task Consume(T message) => owner._disposed.IsCancellationRequested
            ? Task.CompletedTask
            : owner.InvokeAsync(() => consume(message, owner._disposed.Token));
    }
}

public abstract class ComponentConsumer<T1, T2> : ComponentConsumer<T1>
{
    protected abstract Task Consume(T2 message, CancellationToken cancellationToken);

    private protected override void SubscribeAll()
    {
        base.SubscribeAll();
        Listen<T2>((m, ct) => Consume(m, ct));
    }
}

public abstract class ComponentConsumer<T1, T2, T3> : ComponentConsumer<T1, T2>
{
    protected abstract Task Consume(T3 message, CancellationToken cancellationToken);

    private protected override void SubscribeAll()
    {
        base.SubscribeAll();
        Listen<T3>((m, ct) => Consume(m, ct));
    }
}

public abstract class ComponentConsumer<T1, T2, T3, T4> : ComponentConsumer<T1, T2, T3>
{
    protected abstract Task Consume(T4 message, CancellationToken cancellationToken);

    private protected override void SubscribeAll()
    {
        base.SubscribeAll();
        Listen<T4>((m, ct) => Consume(m, ct));
    }
}

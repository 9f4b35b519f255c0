using System.Collections.Concurrent;
using System.Threading.Channels;
using Cerberus.Core.Notifications;
using Cerberus.Core.Notifications.Events;
using Hermes;
using Hermes.Contracts.Notifications;
using Hermes.Contracts.Plugins;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Notifications;

/// <summary>
/// Hermes-backed <see cref="INativeNotifier"/>. Holds a 1:1 map between
/// agent IDs and the notification IDs currently on screen so a single agent
/// can never stack two notifications, clicks come back as
/// <see cref="AgentAttentionActivated"/> messages, and mid-claim replacements
/// are suppressed via a per-agent generation token.
/// </summary>
public sealed class HermesNativeNotifier : INativeNotifier, IAsyncDisposable
{
    /// <summary>
    /// Run notifications carry the run id behind a prefix in the tag so a
    /// click can be routed to <see cref="RunActivated"/> instead of an
    /// agent attention activation, even though both ids are Guids.
    /// </summary>
    private const string RunTagPrefix = "run:";

    /// <summary>
    /// Agent or run id to the id of the notification currently shown for it. At most one entry per
    /// id, so one agent never has two notifications tracked at once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> _shown = new();
    /// <summary>
    /// Per-id counter bumped by every show or dismiss. ShowAsync compares it before and after its
    /// await to detect a dismiss that ran in between.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, int> _dismissGenerations = new();
    private readonly INativeNotifications _notifications;
    private readonly IMessageBus _messageBus;
    private readonly ILogger<HermesNativeNotifier> _logger;

    /// <summary>
    /// Clicks arrive on a Hermes event and are queued here so the bus publish runs on the click
    /// loop, not inside the event callback.
    /// </summary>
    private readonly Channel<AgentAttentionActivated> _clicks =
        Channel.CreateUnbounded<AgentAttentionActivated>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });

    private readonly Channel<RunActivated> _runClicks =
        Channel.CreateUnbounded<RunActivated>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });

    private readonly CancellationTokenSource _clickLoopCancellation = new();
    private readonly Task _clickLoop;
    private bool _disposed;

    public HermesNativeNotifier(
        INativeNotifications notifications,
        IMessageBus messageBus,
        ILogger<HermesNativeNotifier> logger)
    {
        _notifications = notifications;
        _messageBus = messageBus;
        _logger = logger;

        // Subscribed before the loop starts; anything written to a channel waits there until the
        // loop reads it.
        _notifications.Clicked += OnClicked;
        _clickLoop = RunClickLoopAsync(_clickLoopCancellation.Token);

        if (!_notifications.IsSupported)
        {
            _logger.LogInformation(
                "System notifications are unavailable: {Reason}", _notifications.UnsupportedReason);
        }
    }

    public bool IsSupported => _notifications.IsSupported;

    public Task<bool> RequestPermissionAsync(CancellationToken ct = default) =>
        _notifications.RequestPermissionAsync(ct);

    public Task ShowForAgentAsync(Guid agentId, string title, string body, CancellationToken ct = default) =>
        ShowAsync(agentId, agentId.ToString(), title, body, ct);

    public Task ShowForRunAsync(Guid runId, string title, string body, CancellationToken ct = default) =>
        ShowAsync(runId, RunTagPrefix + runId, title, body, ct);

    private async Task ShowAsync(Guid agentId, string tag, string title, string body, CancellationToken ct)
    {
        // Dismiss any prior notification and capture the generation that
        // was current when this request started. After ShowAsync returns,
        // compare against the CURRENT generation - if it advanced during
        // the await, a concurrent DismissForAgent ran and the notification
        // we just rendered is orphaned, so it's dismissed again.
        var generation = DismissAndBump(agentId);

        var notification = new NativeNotification
        {
            Title = title,
            Body = body,
            Tag = tag
        };

        await _notifications.ShowAsync(notification, ct);
        // Recorded only after the await, so a dismiss that runs during the await finds nothing to
        // close. The generation check below covers that case.
        _shown[agentId] = notification.Id;

        // The key-and-value TryRemove only removes this notification's entry. If a newer show has
        // already replaced it, that newer entry is left alone.
        if (CurrentGeneration(agentId) != generation
            && _shown.TryRemove(new KeyValuePair<Guid, string>(agentId, notification.Id)))
        {
            _notifications.Dismiss(notification.Id);
        }
    }

    public void DismissForAgent(Guid agentId) => DismissAndBump(agentId);

    public void DismissForRun(Guid runId) => DismissAndBump(runId);

    /// <summary>
    /// Bumps the generation token and dismisses the currently-shown
    /// notification, returning the generation this caller is now responsible
    /// for honoring. A later caller is the one whose token survives.
    /// </summary>
    private int DismissAndBump(Guid agentId)
    {
        // The first call for an id yields 1. CurrentGeneration's GetOrAdd with 0 never races below
        // that, because every show bumps before it reads.
        var generation = _dismissGenerations.AddOrUpdate(agentId, 1, (_, current) => current + 1);

        if (_shown.TryRemove(agentId, out var notificationId))
        {
            _notifications.Dismiss(notificationId);
        }

        return generation;
    }

    /// <summary>
    /// Runs after at least one DismissAndBump for the same id, so the stored value is at least 1
    /// and the 0 default is only a fallback.
    /// </summary>
    private int CurrentGeneration(Guid agentId) => _dismissGenerations.GetOrAdd(agentId, 0);

    private void OnClicked(NotificationClickedEventArgs args)
    {
        // A null tag, or one that is neither a Guid nor "run:" followed by a Guid, fails TryParse
        // below and the click is ignored.
        var isRunNotification = args.Tag?.StartsWith(RunTagPrefix, StringComparison.Ordinal) ?? false;
        var idText = isRunNotification ? args.Tag![RunTagPrefix.Length..] : args.Tag;

        if (!Guid.TryParse(idText, out var guid))
        {
            return;
        }

        // The user has seen this notification by clicking it - stop
        // tracking it as on-screen so a later Dismiss* call doesn't
        // try to close an already-closed notification.
        _shown.TryRemove(new KeyValuePair<Guid, string>(guid, args.Id));

        // Bringing the window forward is best effort. A failure is logged and the click is still
        // published.
        TryActivateWindow();

        if (isRunNotification)
        {
            _runClicks.Writer.TryWrite(new RunActivated(guid));
            return;
        }

        _clicks.Writer.TryWrite(new AgentAttentionActivated(guid));
    }

    private void TryActivateWindow()
    {
        try
        {
            HermesWindow.ActivateProcessWindow(Environment.ProcessId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Activating the window for a notification click failed");
        }
    }

    /// <summary>
    /// Completes only when both readers finish, which happens after the writers are completed or
    /// the token is cancelled.
    /// </summary>
    private Task RunClickLoopAsync(CancellationToken ct) =>
        Task.WhenAll(
            PublishClicksAsync(_clicks.Reader, ct),
            PublishClicksAsync(_runClicks.Reader, ct));

    private async Task PublishClicksAsync<T>(ChannelReader<T> reader, CancellationToken ct)
        where T : class
    {
        try
        {
            await foreach (var msg in reader.ReadAllAsync(ct))
            {
                try
                {
                    await _messageBus.PublishAsync(msg);
                }
                catch (Exception ex)
                {
                    // A failing handler is logged per message so one bad click doesn't end the
                    // loop for later clicks.
                    _logger.LogWarning(ex, "Handling a notification click failed");
                }
            }
        }
        catch (OperationCanceledException)
        {
            // clean shutdown
        }
    }

    /// <summary>
    /// Unsubscribes from <see cref="INativeNotifications.Clicked"/>, completes both click
    /// channels' writer ends, and cancels the click loop so it exits rather than block
    /// forever on its reader. A handler task stuck in a slow/blocked handler is given a
    /// bounded grace period. After disposal the notifier is inert.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;

        _notifications.Clicked -= OnClicked;

        _clicks.Writer.TryComplete();
        _runClicks.Writer.TryComplete();
        // Writers are completed before cancelling, so no new clicks are accepted while the loop is
        // stopping.
        await _clickLoopCancellation.CancelAsync();

        try
        {
            // WaitAsync only stops waiting; a handler still running after three seconds keeps
            // running in the background.
            await _clickLoop.WaitAsync(ClickLoopShutdownTimeout);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("Notification click loop did not shut down within the timeout");
        }

        // Disposed even after a timeout. The token was already cancelled, so the loop doesn't need
        // it again.
        _clickLoopCancellation.Dispose();
    }

    private static readonly TimeSpan ClickLoopShutdownTimeout = TimeSpan.FromSeconds(3);
}

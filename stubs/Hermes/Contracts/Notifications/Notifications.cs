// Stand-in for outside code (Hermes notification contracts): OS notifications. The stand-in logs each one and lists
// the shown ones in the title bar (HermesTitleBar); clicking one there raises Clicked.
using Microsoft.Extensions.Logging;

namespace Hermes.Contracts.Notifications;

public interface INativeNotifications
{
    bool IsSupported { get; }
    string? UnsupportedReason { get; }
    Task<bool> RequestPermissionAsync(CancellationToken ct = default);
    Task ShowAsync(NativeNotification notification, CancellationToken ct = default);
    void Dismiss(string id);
    event Action<NotificationClickedEventArgs> Clicked;
}

public sealed class NativeNotification
{
    /// <summary>Assigned when shown.</summary>
    public string Id { get; internal set; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Body { get; init; } = string.Empty;
    public string? Tag { get; init; }
}

public sealed class NotificationClickedEventArgs(string id, string? tag) : EventArgs
{
    public string Id { get; } = id;
    public string? Tag { get; } = tag;
}

/// <summary>Keeps the notifications on show; the title bar renders <see cref="Shown"/> and calls <see cref="Click"/>.</summary>
public sealed class TitleBarNotifications(ILogger<TitleBarNotifications> logger) : INativeNotifications
{
    private readonly Lock _sync = new();
    private readonly List<NativeNotification> _shown = [];

    public bool IsSupported => true;
    public string? UnsupportedReason => null;

    public event Action<NotificationClickedEventArgs>? Clicked;

    /// <summary>Raised when a notification is shown, dismissed or clicked.</summary>
    public event Action? Changed;

    public IReadOnlyList<NativeNotification> Shown
    {
        get
        {
            lock (_sync)
            {
                return [.. _shown];
            }
        }
    }

    public Task<bool> RequestPermissionAsync(CancellationToken ct = default) => Task.FromResult(true);

    public Task ShowAsync(NativeNotification notification, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        notification.Id = Guid.NewGuid().ToString("N");
        lock (_sync)
        {
            _shown.Add(notification);
        }
        logger.LogInformation("Notification {Id}: {Title} - {Body}", notification.Id, notification.Title, notification.Body);
        Changed?.Invoke();
        return Task.CompletedTask;
    }

    public void Dismiss(string id)
    {
        if (Remove(id) is not null)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>The user clicked a shown notification: it goes away and <see cref="Clicked"/> is raised.</summary>
    public void Click(string id)
    {
        if (Remove(id) is not { } notification)
        {
            return;
        }

        logger.LogInformation("Notification {Id} clicked", id);
        Changed?.Invoke();
        Clicked?.Invoke(new NotificationClickedEventArgs(notification.Id, notification.Tag));
    }

    private NativeNotification? Remove(string id)
    {
        lock (_sync)
        {
            var index = _shown.FindIndex(n => n.Id == id);
            if (index < 0)
            {
                return null;
            }

            var notification = _shown[index];
            _shown.RemoveAt(index);
            return notification;
        }
    }
}

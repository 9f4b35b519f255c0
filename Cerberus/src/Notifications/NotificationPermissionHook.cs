using Cerberus.Core.Notifications;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.Initialization;

namespace Cerberus.Notifications;

/// <summary>
/// Asks the OS for notification permission once at startup. On platforms
/// without a native permission model the request resolves immediately, so
/// the hook is safe to leave in unconditionally.
/// </summary>
public sealed class NotificationPermissionHook(
    INativeNotifier notifier,
    ILogger<NotificationPermissionHook> logger) : IAsyncInitializationHook
{
    /// <summary>
    /// Position among the app's initialization hooks.
    /// </summary>
    public int Order => 600;

    public string Name => "Notifications";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (!notifier.IsSupported)
        {
            return;
        }

        // A declined permission is not an error. Attention signals still show inside the app.
        var granted = await notifier.RequestPermissionAsync(cancellationToken);

        if (!granted)
        {
            logger.LogInformation(
                "Notification permission was declined; agent attention stays in the app");
        }
    }
}

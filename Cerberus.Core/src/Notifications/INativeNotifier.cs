namespace Cerberus.Core.Notifications;

/// <summary>
/// The operating system's notification surface, as distinct from the in-app toasts the
/// view model queues. The product spec keeps the two separate: a toast is for someone
/// already looking at Cerberus, a native notification is the one that reaches them when
/// they are not.
///
/// Platform-specific by design; the shipping implementation lives beside the desktop
/// app, and anywhere notifications cannot be shown the calls are no-ops so callers never
/// have to guard.
/// </summary>
public interface INativeNotifier
{
    /// <summary>True where the implementation can actually deliver something.</summary>
    bool IsSupported { get; }

    /// <summary>
    /// Asks for permission where the platform has one. Lazy by design: the first
    /// notification an agent needs is the moment of highest context, far better than a
    /// prompt at startup. Returns whether delivery is allowed after the ask.
    /// </summary>
    Task<bool> RequestPermissionAsync(CancellationToken ct = default);

    /// <summary>
    /// Shows a notification for an agent that needs the user. <paramref name="agentId"/>
    /// is the dedupe key: a repeated attention for the same agent replaces rather than
    /// stacks, which is what keeps a chatty agent from burying the OS notification
    /// centre.
    /// </summary>
    Task ShowForAgentAsync(Guid agentId, string title, string body, CancellationToken ct = default);

    /// <summary>Withdraws the notification for an agent, so a reply does not leave a
    /// stale "needs attention" sitting in the notification centre.</summary>
    void DismissForAgent(Guid agentId);

    /// <summary>
    /// Shows a notification about a run. <paramref name="runId"/> is the dedupe key, the
    /// same way an agent's id is for <see cref="ShowForAgentAsync"/>.
    /// </summary>
    Task ShowForRunAsync(Guid runId, string title, string body, CancellationToken ct = default);

    /// <summary>Withdraws the notification for a run.</summary>
    void DismissForRun(Guid runId);
}

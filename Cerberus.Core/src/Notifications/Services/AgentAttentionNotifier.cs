using Cerberus.Core.Settings;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Notifications.Services;

/// <summary>
/// Puts a session's own attention moments on the desktop: an agent waiting on a permission decision or a
/// question is the thing the user most wants to know about, and exactly what the session list's flag
/// already exists to say. The flag and the tray indicators keep doing their job; this adds the out-of-app
/// half, suppressed while the app window has focus so that invariant still holds.
/// </summary>
public sealed class AgentAttentionNotifier :
    IConsumer<AgentAttentionEvent>,
    IConsumer<AgentAttentionClearedEvent>,
    IConsumer<AgentStateChangedEvent>
{
    private readonly INativeNotifier _notifier;
    private readonly IWindowFocusState _focus;
    private readonly ISessionService _sessions;
    private readonly ISettingsProvider _settings;

    public AgentAttentionNotifier(
        INativeNotifier notifier,
        IWindowFocusState focus,
        ISessionService sessions,
        ISettingsProvider settings)
    {
        _notifier = notifier;
        _focus = focus;
        _sessions = sessions;
        _settings = settings;
    }

    public async Task Consume(AgentAttentionEvent message)
    {
        // The kinds that ask something of the user. Busy is work in progress, Unknown is noise.
        var asksTheUser = message.Type is AttentionType.WaitingForConfirmation
            or AttentionType.NeedsClarification
            or AttentionType.Blocked;
        // The cheap checks come first, so settings and session lookups run only for an attention
        // kind that would actually be shown.
        if (!asksTheUser || !_notifier.IsSupported || _focus.IsFocused)
        {
            return;
        }

        var general = _settings.GetSettings<GeneralSettings>();
        // Missing settings count as enabled, so notifications stay on until the user turns them
        // off.
        if (general != null && !general.NotifyOnAgentAttention)
        {
            return;
        }

        // Internal roles (run orchestration among them) are not sessions anyone has open; their prompts
        // are the orchestrator's own business until the user asks to look.
        var session = _sessions.GetSession(message.AgentId);
        // A lookup that finds no session is how internal agents are filtered out, so a new
        // internal role needs no change here.
        if (session == null)
        {
            return;
        }

        await _notifier.ShowForAgentAsync(
            session.Id,
            $"{session.Name} needs attention",
            message.Reason);
    }

    public Task Consume(AgentAttentionClearedEvent message)
    {
        // Dismissal is not gated on focus or settings, so a notification shown earlier still goes
        // once the attention clears.
        _notifier.DismissForAgent(message.AgentId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A session that has stopped needs no notification about anything it had asked.
    /// </summary>
    public Task Consume(AgentStateChangedEvent message)
    {
        if (message.NewState is SessionState.Terminated or SessionState.Errored or SessionState.Completed)
        {
            _notifier.DismissForAgent(message.SessionId);
        }
        return Task.CompletedTask;
    }
}

using Cerberus.Core.Landing.Events;
using Cerberus.Core.Orchestration.Services;
using Cerberus.Core.Runs.Events;
using Cerberus.Core.Settings;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Tasks;
using Cerberus.Core.Tasks.Events;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Notifications.Services;

/// <summary>
/// Puts a run's outcome on the desktop: the work is ready to review, or needs planning. Stopped does not
/// notify, since stopping is an action the user took or a server shutting down, and either way they already
/// know. Suppressed while the app window is focused, on three grounds: the session list's attention flags
/// and the taskbar badge already show it from inside, the toolkit refuses a banner for the focused app
/// (which is why this is not left to <c>NotificationServiceResult</c>), and agents often finish while the
/// developer is at the window they came from.
/// </summary>
public sealed class RunFinishedNotifier :
    IConsumer<RunFinishedEvent>,
    IConsumer<SessionStartedEvent>,
    IConsumer<SessionDeletedEvent>,
    IConsumer<LandingChangedEvent>,
    IConsumer<TaskUpdatedEvent>
{
    private const string NoReason = "Its agent says it needs planning.";

    private readonly INativeNotifier _notifier;
    private readonly IWindowFocusState _focus;
    private readonly ISessionManager _sessions;
    private readonly ITaskService _tasks;
    private readonly ISettingsProvider _settings;

    public RunFinishedNotifier(
        INativeNotifier notifier,
        IWindowFocusState focus,
        ISessionManager sessions,
        ITaskService tasks,
        ISettingsProvider settings)
    {
        _notifier = notifier;
        _focus = focus;
        _sessions = sessions;
        _tasks = tasks;
        _settings = settings;
    }

    public async Task Consume(RunFinishedEvent message)
    {
        // The focus check comes before the settings read, as in the attention notifier; either one
        // alone is enough to suppress.
        if (!_notifier.IsSupported || _focus.IsFocused)
        {
            return;
        }

        var general = _settings.GetSettings<GeneralSettings>();
        // Missing settings count as enabled.
        if (general != null && !general.NotifyOnRunFinished)
        {
            return;
        }

        // Any finish other than ReadyToReview is shown as needing planning, so a new RunFinish value
        // will notify as planning unless a branch is added for it.
        if (message.Finish == RunFinish.ReadyToReview)
        {
            await _notifier.ShowForRunAsync(
                message.RunId,
                $"{message.Name} is ready to review",
                "Its work is on the run's branch.");
            return;
        }

        // Planning is the one stop that says why.
        await _notifier.ShowForRunAsync(
            message.RunId,
            $"{message.Name} needs planning",
            await PlanningReasonAsync(message.RunId));
    }

    /// <summary>
    /// Why the run needs planning: the blocked reason of its first task, or a general line when there is none.
    /// </summary>
    private async Task<string> PlanningReasonAsync(Guid runId)
    {
        // The list pattern covers both a missing session and one with no tasks; only the first
        // task's reason is used, even when later tasks are blocked too.
        if (_sessions.GetSession(runId)?.TaskIds is not [var first, ..])
        {
            return NoReason;
        }

        var task = await _tasks.GetTaskAsync(first);
        // A missing task or a blank reason both fall back to the general line.
        return string.IsNullOrWhiteSpace(task?.BlockedReason) ? NoReason : task.BlockedReason;
    }

    /// <summary>
    /// A run whose landing has started is no longer waiting to be reviewed, so its notification goes.
    /// </summary>
    public Task Consume(LandingChangedEvent message)
    {
        var session = _sessions.GetSession(message.SessionId);
        if (session is { Kind: SessionKind.Run } &&
            session.RepoFor(message.ProjectId)?.Landing != null)
        {
            _notifier.DismissForRun(session.Id);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// A task that moves on from review or from being finished retires its run's notification: a stale one
    /// telling the user to review something that has moved on only trains them to ignore the next one.
    /// </summary>
    public async Task Consume(TaskUpdatedEvent message)
    {
        // Only a real change out of InReview or Completed counts; an update that keeps the
        // same status dismisses nothing.
        var left = message.OldStatus != message.NewStatus &&
                   message.OldStatus is TaskStatus.InReview or TaskStatus.Completed;
        if (!left)
        {
            return;
        }

        var task = await _tasks.GetTaskAsync(message.TaskId);
        if (task?.SessionId is { } runId)
        {
            var session = _sessions.GetSession(runId);
            if (session is { Kind: SessionKind.Run })
            {
                // The Run kind check keeps ordinary sessions' tasks from dismissing anything by
                // run id.
                _notifier.DismissForRun(runId);
            }
        }
    }

    public Task Consume(SessionStartedEvent message)
    {
        // A run started again under the same id clears the last run's finish notification, so it
        // does not point at old work.
        _notifier.DismissForRun(message.SessionId);
        return Task.CompletedTask;
    }

    public Task Consume(SessionDeletedEvent message)
    {
        // The notification is dismissed on delete so its activation cannot point at a session that
        // no longer exists.
        _notifier.DismissForRun(message.SessionId);
        return Task.CompletedTask;
    }
}

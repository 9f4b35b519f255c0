using Cerberus.Core.Agents;
using Cerberus.Core.Dashboard;
using Cerberus.Core.ModelRoles;
using Cerberus.Core.Plans;
using Cerberus.Core.Plans.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Tasks;
using Cerberus.Core.Tasks.Events;
using Cerberus.Core.Verify;
using Cerberus.Core.Verify.Events;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Workspaces.Events;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Settings.Events;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// Holds the workspace's dashboard numbers so pages can read them without
/// rebuilding them each time.
///
/// It is refreshed from the bus events that signal a change to tasks, plans,
/// sessions, checks or the workspace itself.
/// </summary>
public sealed class DashboardState
    : IConsumer<TaskCreatedEvent>,
    IConsumer<TaskUpdatedEvent>,
    IConsumer<TaskDeletedEvent>,
    IConsumer<PlanCreatedEvent>,
    IConsumer<PlanUpdatedEvent>,
    IConsumer<PlanDeletedEvent>,
    IConsumer<PlanFileChangedEvent>,
    IConsumer<SessionsChangedEvent>,
    IConsumer<AgentStateChangedEvent>,
    IConsumer<AgentAttentionEvent>,
    IConsumer<AgentAttentionClearedEvent>,
    IConsumer<WorkspaceChangedEvent>,
    IConsumer<WorkspaceRenamedEvent>,
    IConsumer<WorkspaceReposChangedEvent>,
    IConsumer<RepoChecksChangedEvent>,
    IConsumer<SettingsModelChanged<ModelRoleSettings>>
{
    private const int DefaultRangeDays = 14;

    private readonly ITaskService _tasks;
    private readonly ISessionManager _sessions;
    private readonly ISessionService _agents;
    private readonly IPlanService _plans;
    private readonly ICheckService _checks;
    private readonly IClaudeCliState _claudeCli;
    private readonly IWorkspaceService _workspaces;
    private readonly ISettingsProvider _settings;
    private readonly ILogger<DashboardState> _logger;

    // Guards the flags that keep builds from overlapping.
    private readonly System.Threading.Lock _sync = new();
    /// <summary>
    /// Set only under _sync; while true, exactly one caller is inside the build loop and every
    /// other caller returns at once.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Collapses any number of requests made during a build into a single extra pass, so five
    /// events mid-build cost one rebuild, not five.
    /// </summary>
    private bool _loadAgain;

    // False until this state has been built once for the current workspace,
    // and set again whenever a change arrives with no one listening.
    private bool _stale = true;

    public DashboardState(
        ITaskService tasks,
        ISessionManager sessions,
        ISessionService agents,
        IPlanService plans,
        ICheckService checks,
        IClaudeCliState claudeCli,
        IWorkspaceService workspaces,
        ISettingsProvider settings,
        ILogger<DashboardState> logger)
    {
        _tasks = tasks;
        _sessions = sessions;
        _agents = agents;
        _plans = plans;
        _checks = checks;
        _claudeCli = claudeCli;
        _workspaces = workspaces;
        _settings = settings;
        _logger = logger;
        // This subscription is never removed, so the CLI status source keeps this instance alive
        // for as long as it lives itself.
        _claudeCli.StatusChanged += OnWorkChangedAsync;
    }

    /// <summary>The last completed build.</summary>
    public DashboardSnapshot Snapshot { get; private set; } = DashboardSnapshot.Empty(DefaultRangeDays);

    /// <summary>How far back the activity chart and open-work list reach.</summary>
    public int RangeDays { get; private set; } = DefaultRangeDays;

    /// <summary>True once a build has completed for the current workspace.</summary>
    public bool HasLoaded { get; private set; }

    /// <summary>True when the last build failed rather than finding nothing.</summary>
    public bool LoadFailed { get; private set; }

    /// <summary>Raised after the snapshot changes or a refresh settles.</summary>
    public event Func<Task>? StateChanged;

    /// <summary>
    /// A caller that finds a build already running returns at once, so awaiting this call does not
    /// mean the numbers are fresh. Cancellation ends the loop through the catch below, dropping any
    /// queued pass.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // One build at a time, and one extra queued behind it.
        //
        // A request arriving mid-build is remembered and run once the current
        // build finishes, so no change is dropped.
        lock (_sync)
        {
            if (_loading)
            {
                _loadAgain = true;
                return;
            }

            _loading = true;
        }

        try
        {
            while (true)
            {
                await LoadOnceAsync(ct);

                // Clear _loading under the lock rather than just dropping the
                // flag: an event that lands between the check and returning
                // would otherwise be claimed by a build that has already
                // finished. Keeping the ownership while looping means no call
                // is ever neither running a build nor remembered for one.
                lock (_sync)
                {
                    if (!_loadAgain)
                    {
                        _loading = false;
                        return;
                    }

                    _loadAgain = false;
                }
            }
        }
        catch
        {
            // An exception must not leave the state owned forever, or every
            // later call would be swallowed and the state would never update.
            lock (_sync)
            {
                _loading = false;
                _loadAgain = false;
            }

            throw;
        }
    }

    /// <summary>
    /// Refresh only if something may have changed since the last build.
    /// </summary>
    public Task RefreshIfStaleAsync(CancellationToken ct = default)
        => _stale ? RefreshAsync(ct) : Task.CompletedTask;

    /// <summary>Change the reporting window and rebuild for it.</summary>
    public Task SetRangeAsync(int days, CancellationToken ct = default)
    {
        // An unchanged range does nothing, even when the state is stale or the last build failed.
        if (days == RangeDays)
        {
            return Task.CompletedTask;
        }

        RangeDays = days;
        return RefreshAsync(ct);
    }

    private async Task LoadOnceAsync(CancellationToken ct)
    {
        // Taken once, not three times: the bus can swap the workspace between
        // reads, and a build assembled from a mix of the old one and the new
        // would pass the check below only by luck.
        var workspace = _workspaces.CurrentWorkspace;

        try
        {
            // With no workspace open, the empty snapshot is adopted as a completed build, so
            // HasLoaded becomes true with nothing in it.
            var snapshot = workspace is null
                ? DashboardSnapshot.Empty(RangeDays)
                : await BuildAsync(workspace, RangeDays, ct);

            // Discard what came back for a workspace that is no longer open.
            // Comparing ids rather than trusting the event order is what makes
            // this safe regardless of when it runs.
            if (_workspaces.CurrentWorkspace?.Id != workspace?.Id)
            {
                // Marking another pass makes the loop in RefreshAsync rebuild for the workspace
                // that is now open instead of leaving its figures unloaded. Nothing is raised
                // here, because the snapshot has not changed.
                lock (_sync)
                {
                    _loadAgain = true;
                }

                return;
            }

            Snapshot = snapshot;
            HasLoaded = true;
            LoadFailed = false;
            _stale = false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation skips the notification below as well, so listeners are not told a
            // refresh settled when it was abandoned.
            throw;
        }
        catch (Exception ex)
        {
            // The previous snapshot is kept: for a refresh the figures that
            // were on screen are more useful than a blank page while a
            // database read fails.
            _logger.LogError(ex, "Home could not load the workspace's numbers");
            // HasLoaded is left as it was, so a failure after a workspace switch shows as failed
            // with nothing loaded, while a failure on a later refresh keeps the earlier figures on
            // screen.
            LoadFailed = true;
        }

        await NotifyStateChangedAsync();
    }

    private async Task<DashboardSnapshot> BuildAsync(Workspace workspace, int rangeDays, CancellationToken ct)
    {
        var tasks = await _tasks.LoadTasksAsync(ct);
        var plans = await _plans.LoadPlansAsync(ct);
        // This call takes no token, so cancellation is only noticed before or after it.
        var checks = await _checks.GetWorkspaceChecksAsync();
        // Sessions are read after the awaits above, so they can be slightly newer than the tasks
        // and plans they are built against.
        var foregroundSessions = _sessions.GetSessions();
        var agentSessions = _agents.GetSessions();
        var utcNow = DateTime.UtcNow;
        // The local zone is passed in rather than read inside the builder, so the chart's day
        // boundaries follow this machine's clock.
        var localTimeZone = TimeZoneInfo.Local;

        // Only the tasks the chart can reach, fetched before the build so the
        // build itself stays a function with no awaits.
        var history = await _tasks.GetHistoryAsync(
            DashboardBuilder.HistoryTaskIds(tasks, foregroundSessions, rangeDays, utcNow, localTimeZone), ct);

        return DashboardBuilder.Build(
            new DashboardInput(
                tasks,
                history,
                foregroundSessions,
                agentSessions,
                plans,
                workspace.Projects,
                checks,
                _claudeCli.Status?.Ready,
                _settings.GetSettings<ModelRoleSettings>()?.ReviewFinishedTasks ?? true),
            rangeDays,
            utcNow,
            localTimeZone);
    }

    /// <summary>
    /// Every bus event and the CLI status change come through here, so this is the only place that
    /// decides between rebuilding now and deferring until the next read.
    /// </summary>
    private Task OnWorkChangedAsync()
    {
        // With no subscriber nobody is looking at the numbers, so the build
        // waits for the next read; the flag left here is what makes that read
        // rebuild.
        if (StateChanged is null)
        {
            _stale = true;
            return Task.CompletedTask;
        }

        return RefreshAsync();
    }

    private async Task NotifyStateChangedAsync()
    {
        // A Func<Task> event invoked directly would await only the last handler's task; walking
        // the list awaits each one in order.
        if (StateChanged is null)
        {
            return;
        }

        // Each handler is awaited in turn.
        foreach (var handler in StateChanged.GetInvocationList().Cast<Func<Task>>())
        {
            // A handler that throws stops the ones after it, and the exception reaches whoever
            // called the refresh.
            await handler();
        }
    }

    // All workspace-scoped work signals funnel through one entry point: every
    // one of them means "something on the dashboard changed".

    Task IConsumer<TaskCreatedEvent>.Consume(TaskCreatedEvent message) => OnWorkChangedAsync();
    Task IConsumer<TaskUpdatedEvent>.Consume(TaskUpdatedEvent message) => OnWorkChangedAsync();
    Task IConsumer<TaskDeletedEvent>.Consume(TaskDeletedEvent message) => OnWorkChangedAsync();

    Task IConsumer<PlanCreatedEvent>.Consume(PlanCreatedEvent message) => OnWorkChangedAsync();
    Task IConsumer<PlanUpdatedEvent>.Consume(PlanUpdatedEvent message) => OnWorkChangedAsync();
    Task IConsumer<PlanDeletedEvent>.Consume(PlanDeletedEvent message) => OnWorkChangedAsync();
    Task IConsumer<PlanFileChangedEvent>.Consume(PlanFileChangedEvent message) => OnWorkChangedAsync();

    Task IConsumer<SessionsChangedEvent>.Consume(SessionsChangedEvent message) => OnWorkChangedAsync();
    Task IConsumer<AgentStateChangedEvent>.Consume(AgentStateChangedEvent message) => OnWorkChangedAsync();
    Task IConsumer<AgentAttentionEvent>.Consume(AgentAttentionEvent message) => OnWorkChangedAsync();
    Task IConsumer<AgentAttentionClearedEvent>.Consume(AgentAttentionClearedEvent message) => OnWorkChangedAsync();

    Task IConsumer<WorkspaceReposChangedEvent>.Consume(WorkspaceReposChangedEvent message) => OnWorkChangedAsync();

    Task IConsumer<RepoChecksChangedEvent>.Consume(RepoChecksChangedEvent message) => OnWorkChangedAsync();

    // The review setting decides whether finished tasks are offered for
    // review, so toggling it has to rebuild.
    Task IConsumer<SettingsModelChanged<ModelRoleSettings>>.Consume(SettingsModelChanged<ModelRoleSettings> message)
        => OnWorkChangedAsync();

    async Task IConsumer<WorkspaceChangedEvent>.Consume(WorkspaceChangedEvent message)
    {
        // A workspace switch is the one change that must be visible at once:
        // the last one's numbers would otherwise sit on the page until the
        // new load returns, and not at all if that load fails.
        Snapshot = DashboardSnapshot.Empty(RangeDays);
        // Resetting these before the rebuild lets the page show that loading is in progress
        // instead of the previous workspace's state.
        HasLoaded = false;
        LoadFailed = false;
        _stale = true;
        // Listeners are notified before the rebuild starts, so the empty state is drawn even if
        // the build later fails.
        await NotifyStateChangedAsync();

        // When no one is subscribed, this only marks the state stale, so the emptied snapshot
        // stays until the next read.
        await OnWorkChangedAsync();
    }

    // A rename needs no rebuild, only a redraw.
    Task IConsumer<WorkspaceRenamedEvent>.Consume(WorkspaceRenamedEvent message) => NotifyStateChangedAsync();
}

/*
 * Renders the detail page for one session, reached at /sessions/{guid}: a header with
 * status-driven actions, a row of statistics, task progress, and a grid of agent cards with recent
 * assistant text and any pending approval or question. RefreshDataAsync reads the session from the
 * session manager, filters agent sessions and tasks to it, and fills per-agent dictionaries of
 * transcript previews, pending approvals and failed-decision counts, all keyed by agent Id. That
 * refresh runs on initialization and on every parameter set, and the four Consume overrides rerun
 * part or all of it when message bus events arrive. User actions publish commands on the message
 * bus or answer approvals through the agent runtime. The _disposed flag stops event handlers from
 * touching state once disposal has begun.
 */
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Agents;
using Cerberus.Core.Sessions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mythetech.Agents.Components.Approvals;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Pages;

/// <summary>
/// Component for displaying a single session with its agent cards.
/// </summary>
[Route("/sessions/{SessionId:guid}")]
public class SessionDetail : ComponentConsumer<
    Core.Sessions.Events.SessionsChangedEvent,
    Core.Sessions.Events.AgentStateChangedEvent,
    Core.Agents.Events.AgentTranscriptEvent,
    Core.Tasks.Events.TaskUpdatedEvent>, IAsyncDisposable
{
    #region Parameters

    /// <summary>
    /// Bound from the route, whose guid constraint means only URLs with a GUID segment reach this
    /// page.
    /// </summary>
    [Parameter]
    public Guid SessionId { get; set; }

    #endregion

    #region Injected Services

    [Inject]
    private Core.Sessions.ISessionManager SessionManager { get; set; } = default!;

    [Inject]
    private Core.Sessions.ISessionService SessionService { get; set; } = default!;

    [Inject]
    private Core.Tasks.ITaskService TaskService { get; set; } = default!;

    [Inject]
    private Core.Workspaces.IWorkspaceService WorkspaceService { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    /// <summary>
    /// Supplies each agent's transcript and pending approval, receives approval decisions, and
    /// produces the allow-always patterns for an approval card.
    /// </summary>
    [Inject]
    private IAgentRuntime AgentRuntime { get; set; } = default!;

    #endregion

    #region Private Data

    /// <summary>
    /// Added as a bare, valueless attribute to every element this component builds, so all of them
    /// carry the same marker.
    /// </summary>
    private const string ScopeAttribute = "b-fl54c03ir1";

    /// <summary>
    /// Null when the session manager has no session for SessionId; rendering then shows only the
    /// not-found state.
    /// </summary>
    private Core.Sessions.Session? _session;
    /// <summary>
    /// Rebuilt by RefreshAgents from all agent sessions, keeping those whose SessionId equals this
    /// page's SessionId.
    /// </summary>
    private List<Core.Sessions.AgentSession> _agents = [];
    private List<Core.Tasks.CerberusTask> _tasks = [];
    /// <summary>
    /// Up to three recent non-empty assistant entries per agent, rebuilt by RefreshPreview and
    /// pruned when an agent leaves _agents.
    /// </summary>
    private readonly Dictionary<Guid, IReadOnlyList<Mythetech.Agents.Conversations.AgentEntry>> _previews = new();
    /// <summary>
    /// An entry whose value is null means the runtime was asked and reported no pending approval
    /// for that agent.
    /// </summary>
    private readonly Dictionary<Guid, Mythetech.Agents.Conversations.PendingApproval?> _pending = new();
    /// <summary>
    /// Counts failed decision submissions per agent; the count is passed to approval and question
    /// cards as Attempt so they reset their input after a failure.
    /// </summary>
    private readonly Dictionary<Guid, int> _decisionAttempts = new();
    /// <summary>
    /// Status changes for the session's tasks, used only by ActiveTime; a failed task load leaves
    /// the previous history in place.
    /// </summary>
    private IReadOnlyList<Core.Tasks.TaskStatusChange> _history = Array.Empty<Core.Tasks.TaskStatusChange>();
    /// <summary>
    /// True while a StartSession command is being published; it disables the Start and Resume
    /// buttons so a second click cannot publish again.
    /// </summary>
    private bool _starting;
    private bool _disposed;

    /// <summary>
    /// Agents not live are shown as finished, so with 5 agents of which 2 are live the stats read
    /// "2 running, 3 finished".
    /// </summary>
    private int RunningAgentCount => _agents.Count(agent => agent.State.IsLive());
    private double TotalCostUsd => _agents.Sum(agent => agent.TotalCostUsd);
    /// <summary>
    /// Measured against the current UTC time each time it is read, so the displayed value only
    /// advances when the component re-renders.
    /// </summary>
    private TimeSpan ActiveTime => Core.Sessions.SessionActiveTime.Measure(_history, DateTime.UtcNow);

    #endregion

    #region Lifecycle

    /// <summary>
    /// Because the class lists IAsyncDisposable itself, interface calls map to this method rather
    /// than the base one; the flag is set before awaiting the base so events arriving mid-disposal
    /// return early.
    /// </summary>
    public new async ValueTask DisposeAsync()
    {
        _disposed = true;
        await base.DisposeAsync();
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// The base initialization runs first, then the page data loads.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await RefreshDataAsync();
    }

    /// <summary>
    /// Blazor calls this after OnInitializedAsync as well, so the first render loads twice; it also
    /// reloads when the route moves to another session on the same component instance.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await RefreshDataAsync();
    }

    /// <summary>
    /// If the session is missing, only _session changes and the render shows the not-found state,
    /// since BuildRenderTree checks _session before anything else.
    /// </summary>
    private async Task RefreshDataAsync()
    {
        _session = SessionManager.GetSession(SessionId);

        if (_session is not null)
        {
            // Agents are refreshed before the loop so previews and pending approvals are fetched
            // for the current agent set, and entries of removed agents are already pruned.
            RefreshAgents();
            foreach (var agent in _agents)
            {
                RefreshPreview(agent.Id);
                RefreshPending(agent.Id);
            }
            // Tasks load last; RefreshTasksAsync reads _session, which was just set above.
            await RefreshTasksAsync();
        }
    }

    /// <summary>
    /// Replaces _agents with this session's agents, then removes dictionary entries for agents that
    /// disappeared so stale previews, approvals and attempt counts cannot reappear.
    /// </summary>
    private void RefreshAgents()
    {
        var agents = SessionService.GetSessions();
        _agents = agents.Where(a => a.SessionId == SessionId).ToList();

        // The keys are copied with ToList because removing entries while enumerating the
        // dictionary's own key collection would throw.
        foreach (var id in _previews.Keys.Where(id => _agents.All(a => a.Id != id)).ToList())
        {
            _previews.Remove(id);
        }
        foreach (var id in _pending.Keys.Where(id => _agents.All(a => a.Id != id)).ToList())
        {
            _pending.Remove(id);
        }
        foreach (var id in _decisionAttempts.Keys.Where(id => _agents.All(a => a.Id != id)).ToList())
        {
            _decisionAttempts.Remove(id);
        }
    }

    /// <summary>
    /// Returns null both when the agent has no entry yet and when its entry records no pending
    /// approval.
    /// </summary>
    private Mythetech.Agents.Conversations.PendingApproval? PendingFor(Core.Sessions.AgentSession agent) =>
        _pending.TryGetValue(agent.Id, out var approval) ? approval : null;

    /// <summary>
    /// Agents without a recorded failure count as attempt 0.
    /// </summary>
    private int GetAttempt(Guid agentId) => _decisionAttempts.TryGetValue(agentId, out var attempt) ? attempt : 0;

    /// <summary>
    /// Sends an approval or question answer to the runtime; on failure it bumps the agent's attempt
    /// count (0 becomes 1 on the first failure) and publishes an error notification, then re-reads
    /// the pending approval either way.
    /// </summary>
    private async Task DecideAsync(Guid agentId, string requestId, Mythetech.Agents.Conversations.ApprovalDecision decision, IReadOnlyList<string>? rememberPatterns)
    {
        try
        {
            await AgentRuntime.RespondToApprovalAsync(agentId, requestId, decision, rememberPatterns);
        }
        catch (Exception ex)
        {
            // The card re-renders to the same request with a new attempt,
            // so the field clears instead of holding stale input.
            _decisionAttempts[agentId] = GetAttempt(agentId) + 1;
            await MessageBus.PublishAsync(new Mythetech.Framework.Infrastructure.Commands.AddNotification(
                $"Could not answer the agent: {ex.Message}",
                MudBlazor.Severity.Error));
        }

        // Runs after success or failure, so the card reflects whatever request the runtime reports
        // as pending now.
        RefreshPending(agentId);
    }

    /// <summary>
    /// Stores the result even when null, so after any refresh every current agent has a key in
    /// _pending.
    /// </summary>
    private void RefreshPending(Guid agentId)
    {
        _pending[agentId] = AgentRuntime.GetPendingApproval(agentId);
    }

    /// <summary>
    /// Filters before taking the last three: for assistant entries "a", "", "c", "d", "e" with a
    /// user entry between, the empty text and user entry drop out and the preview becomes c, d, e.
    /// </summary>
    private void RefreshPreview(Guid agentId)
    {
        var transcript = AgentRuntime.GetTranscript(agentId);
        _previews[agentId] = transcript
            .Where(e => e.Role == Mythetech.Agents.Conversations.AgentEntryRole.Assistant && e.Text.Length > 0)
            .TakeLast(3)
            .ToList();
    }

    /// <summary>
    /// Empty unless the open workspace has more than one project and a session is loaded; with one
    /// project no repository badge appears in the header.
    /// </summary>
    private IReadOnlyList<string> RepoNames =>
        WorkspaceService.CurrentWorkspace?.Projects is { Count: > 1 } projects && _session is not null
            ? Core.Sessions.SessionRepoNames.Of(_session, projects)
            : [];

    /// <summary>
    /// Loads every task through the task service, keeps those whose Id is in the session's TaskIds,
    /// then loads status history for those Ids.
    /// </summary>
    private async Task RefreshTasksAsync()
    {
        // With no session or no open workspace there is nothing to load, so the task list is
        // cleared and history is left as it was.
        if (_session is null || !WorkspaceService.HasOpenWorkspace)
        {
            _tasks = new();
            return;
        }

        try
        {
            var allTasks = await TaskService.LoadTasksAsync();
            _tasks = allTasks.Where(t => _session.TaskIds.Contains(t.Id)).ToList();
            _history = await TaskService.GetHistoryAsync(_session.TaskIds);
        }
        catch
        {
            _tasks = new();
        }
    }

    #endregion

    #region Navigation

    /// <summary>
    /// Opens the assigned agent's page only if that agent belongs to this session's loaded agents;
    /// unassigned tasks or agents elsewhere fall back to the tasks list.
    /// </summary>
    private void NavigateToTask(Core.Tasks.CerberusTask task)
    {
        var agent = task.AssignedAgentId is not null ? _agents.FirstOrDefault(a => a.Id == task.AssignedAgentId) : null;
        NavigationManager.NavigateTo(agent is null ? "/tasks" : Cerberus.Components.Agents.AgentRoutes.For(SessionId, agent.Id));
    }

    private void NavigateToAgent(Core.Sessions.AgentSession agent)
    {
        NavigationManager.NavigateTo(Cerberus.Components.Agents.AgentRoutes.For(SessionId, agent.Id));
    }

    #endregion

    #region Actions

    /// <summary>
    /// Used by both Start and Resume buttons; the finally block clears the flag even if publishing
    /// throws, so the buttons cannot stay disabled.
    /// </summary>
    private async Task StartSessionAsync()
    {
        _starting = true;
        try
        {
            await MessageBus.PublishAsync(new Cerberus.Components.Sessions.Commands.StartSession(SessionId));
        }
        finally
        {
            _starting = false;
        }
    }

    /// <summary>
    /// Only publishes a command carrying SessionId; this page's own view changes only when a later
    /// event or parameter change triggers a refresh.
    /// </summary>
    private Task PauseSessionAsync() => MessageBus.PublishAsync(new Cerberus.Components.Sessions.Commands.PauseSession(SessionId));

    private Task DeleteSessionAsync() => MessageBus.PublishAsync(new Cerberus.Components.Sessions.Commands.DeleteSession(SessionId));

    private Task OpenAddTaskDialogAsync() => MessageBus.PublishAsync(new Cerberus.Components.Sessions.Commands.AddTasksToSession(SessionId));

    private Task OpenAddAgentDialogAsync() =>
        Task.CompletedTask;

    #endregion

    #region Helpers

    /// <summary>
    /// A null session or any status not listed falls through to the generic sessions icon.
    /// </summary>
    private string GetStatusIcon() => _session?.Status switch
    {
        Core.Sessions.SessionStatus.Created => Theme.CerberusIcons.Sessions,
        Core.Sessions.SessionStatus.Running => Theme.CerberusIcons.Running,
        Core.Sessions.SessionStatus.Paused => Theme.CerberusIcons.Idle,
        Core.Sessions.SessionStatus.Completed => Theme.CerberusIcons.Completed,
        Core.Sessions.SessionStatus.Landed => Theme.CerberusIcons.Land,
        Core.Sessions.SessionStatus.Failed => Theme.CerberusIcons.Error,
        _ => Theme.CerberusIcons.Sessions
    };

    /// <summary>
    /// Running and Landed share the success color; a null session gets the default color.
    /// </summary>
    private MudBlazor.Color GetStatusColor() => _session?.Status switch
    {
        Core.Sessions.SessionStatus.Created => MudBlazor.Color.Default,
        Core.Sessions.SessionStatus.Running => MudBlazor.Color.Success,
        Core.Sessions.SessionStatus.Paused => MudBlazor.Color.Warning,
        Core.Sessions.SessionStatus.Completed => MudBlazor.Color.Info,
        Core.Sessions.SessionStatus.Landed => MudBlazor.Color.Success,
        Core.Sessions.SessionStatus.Failed => MudBlazor.Color.Error,
        _ => MudBlazor.Color.Default
    };

    /// <summary>
    /// Idle and Completed agents look the same; only the state badge text tells them apart.
    /// </summary>
    private MudBlazor.Color GetAgentColor(Core.Sessions.AgentSession agent) => agent.State switch
    {
        Core.Sessions.SessionState.Starting => MudBlazor.Color.Warning,
        Core.Sessions.SessionState.Running => MudBlazor.Color.Success,
        Core.Sessions.SessionState.Idle => MudBlazor.Color.Default,
        Core.Sessions.SessionState.Completed => MudBlazor.Color.Default,
        Core.Sessions.SessionState.Errored => MudBlazor.Color.Error,
        _ => MudBlazor.Color.Default
    };

    /// <summary>
    /// Any session change reloads everything, including tasks, since agents or task assignments may
    /// have changed.
    /// </summary>
    protected override async Task Consume(Core.Sessions.Events.SessionsChangedEvent message, CancellationToken ct)
    {
        if (_disposed) return;
        await RefreshDataAsync();
        StateHasChanged();
    }

    /// <summary>
    /// The event's SessionId is compared with agent Ids, so only events for agents already on the
    /// page cause work; agents not yet listed arrive through SessionsChangedEvent.
    /// </summary>
    protected override Task Consume(Core.Sessions.Events.AgentStateChangedEvent message, CancellationToken ct)
    {
        if (_disposed) return Task.CompletedTask;
        if (_agents.Any(a => a.Id == message.SessionId))
        {
            RefreshAgents();
            // Pending approval is re-read for the event's agent only; other agents keep their
            // cached entries.
            RefreshPending(message.SessionId);
            StateHasChanged();
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// The `!= true` test also returns when _session is null, because the null-conditional then
    /// yields null rather than false.
    /// </summary>
    protected override async Task Consume(Core.Tasks.Events.TaskUpdatedEvent message, CancellationToken ct)
    {
        if (_disposed || _session?.TaskIds.Contains(message.TaskId) != true) return;
        // The reload and re-render run through InvokeAsync so they execute on the component's
        // renderer context rather than the publishing thread.
        await InvokeAsync(async () =>
        {
            await RefreshTasksAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Transcript updates can bring new assistant text or a new approval request, so both the
    /// preview and the pending approval are re-read.
    /// </summary>
    protected override Task Consume(Core.Agents.Events.AgentTranscriptEvent message, CancellationToken ct)
    {
        if (_disposed) return Task.CompletedTask;
        if (_agents.Any(a => a.Id == message.AgentId))
        {
            RefreshPreview(message.AgentId);
            RefreshPending(message.AgentId);
            StateHasChanged();
        }
        return Task.CompletedTask;
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Sequence numbers are fixed constants that Blazor's diff uses to match frames between
    /// renders; they must stay unique per call site and unchanged from render to render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "session-detail-page cerberus-page");
        builder.AddAttribute(2, ScopeAttribute);

        // The not-found branch renders only an empty state with a link back to the sessions list.
        if (_session is null)
        {
            builder.OpenComponent<CerberusEmptyState>(3);
            builder.AddComponentParameter(4, "Icon", CerberusIcons.Session);
            builder.AddComponentParameter(5, "Title", "Session not found");
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MtButton>(7);
                content.AddComponentParameter(8, "Variant", Variant.Outlined);
                content.AddComponentParameter(9, "Href", "/sessions");
                content.AddAttribute(10, "ChildContent", (RenderFragment)(label => label.AddContent(11, "Back to Sessions")));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<CerberusPageHeader>(12);
            builder.AddComponentParameter(13, "Title", _session.Name);
            builder.AddComponentParameter(14, "Icon", GetStatusIcon());
            builder.AddComponentParameter(15, "BackRoute", "/sessions");
            builder.AddComponentParameter(16, "BackTooltip", "Back to sessions");
            builder.AddAttribute(17, "Actions", (RenderFragment)BuildHeaderActions);
            builder.CloseComponent();

            builder.OpenComponent<MudStack>(92);
            builder.AddComponentParameter(93, "Row", true);
            builder.AddComponentParameter(94, "Spacing", 4);
            builder.AddComponentParameter(95, "Wrap", Wrap.Wrap);
            builder.AddComponentParameter(96, "Class", "mt-2");
            builder.AddAttribute(97, "ChildContent", (RenderFragment)BuildStats);
            builder.CloseComponent();

            // Receives the filtered task list and opens a task through NavigateToTask, which
            // prefers the assigned agent's page.
            builder.OpenComponent<Cerberus.Components.Sessions.SessionProgress>(177);
            builder.AddComponentParameter(178, "Session", _session);
            builder.AddComponentParameter(179, "Tasks", (IReadOnlyList<Core.Tasks.CerberusTask>)_tasks);
            builder.AddComponentParameter(180, "OnOpenTask", EventCallback.Factory.Create<Core.Tasks.CerberusTask>(this, NavigateToTask));
            builder.CloseComponent();

            builder.OpenElement(181, "div");
            builder.AddAttribute(182, "class", "session-content");
            builder.AddAttribute(183, ScopeAttribute);

            // With no agents the empty message is shown instead of an empty grid.
            if (_agents.Count == 0)
            {
                BuildEmptyAgents(builder);
            }
            else
            {
                builder.OpenElement(208, "div");
                builder.AddAttribute(209, "class", "agents-grid");
                builder.AddAttribute(210, ScopeAttribute);
                // Every card reuses the same sequence numbers, so BuildAgentCard sets a key per
                // agent Id to let the diff match cards when agents are added, removed or
                // reordered.
                foreach (var agent in _agents)
                {
                    BuildAgentCard(builder, agent);
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds the header's right side in order: an optional repository badge, the status badge, one
    /// status-specific action, and an overflow menu.
    /// </summary>
    private void BuildHeaderActions(RenderTreeBuilder actions)
    {
        var repoNames = RepoNames;
        if (repoNames is { Count: > 0 })
        {
            actions.OpenComponent<MudTooltip>(18);
            actions.AddComponentParameter(19, "Text", string.Join(", ", repoNames));
            // The tooltip lists all names joined by ", " and is turned off when there is exactly
            // one.
            actions.AddComponentParameter(20, "Disabled", repoNames.Count == 1);
            actions.AddAttribute(21, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenElement(22, "span");
                tooltip.AddAttribute(23, "class", "session-repo");
                tooltip.AddAttribute(24, ScopeAttribute);
                tooltip.OpenComponent<MtBadge>(25);
                tooltip.AddComponentParameter(26, "Variant", Variant.Outlined);
                tooltip.AddAttribute(27, "ChildContent", (RenderFragment)(badge => badge.AddContent(28, Core.Sessions.SessionRepoNames.Label(repoNames))));
                tooltip.CloseComponent();
                tooltip.CloseElement();
            }));
            actions.CloseComponent();
        }

        actions.OpenComponent<MtBadge>(29);
        actions.AddComponentParameter(30, "Color", GetStatusColor());
        actions.AddComponentParameter(31, "Variant", Variant.Outlined);
        // This fragment is only reached from the branch where _session is non-null, which is what
        // the null-forgiving operators rely on.
        actions.AddAttribute(32, "ChildContent", (RenderFragment)(badge => badge.AddContent(33, _session!.Status)));
        actions.CloseComponent();

        // Created shows Start, Running shows Pause, Paused shows Resume through the same start
        // handler, Completed and Landed link to the landing page; Failed gets no action button.
        var status = _session!.Status;
        if (status == Core.Sessions.SessionStatus.Created)
        {
            actions.OpenComponent<MtButton>(34);
            actions.AddComponentParameter(35, "StartIcon", CerberusIcons.Running);
            actions.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartSessionAsync));
            actions.AddComponentParameter(37, "Size", Size.Small);
            actions.AddComponentParameter(38, "Disabled", _starting);
            actions.AddAttribute(39, "ChildContent", (RenderFragment)(label => label.AddContent(40, "Start Session")));
            actions.CloseComponent();
        }
        else if (status == Core.Sessions.SessionStatus.Running)
        {
            actions.OpenComponent<MtButton>(41);
            actions.AddComponentParameter(42, "Variant", Variant.Outlined);
            actions.AddComponentParameter(43, "Color", Color.Warning);
            actions.AddComponentParameter(44, "StartIcon", CerberusIcons.Idle);
            actions.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, PauseSessionAsync));
            actions.AddComponentParameter(46, "Size", Size.Small);
            actions.AddAttribute(47, "ChildContent", (RenderFragment)(label => label.AddContent(48, "Pause Session")));
            actions.CloseComponent();
        }
        else if (status == Core.Sessions.SessionStatus.Paused)
        {
            actions.OpenComponent<MtButton>(49);
            actions.AddComponentParameter(50, "StartIcon", CerberusIcons.Running);
            actions.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartSessionAsync));
            actions.AddComponentParameter(52, "Size", Size.Small);
            actions.AddComponentParameter(53, "Disabled", _starting);
            actions.AddAttribute(54, "ChildContent", (RenderFragment)(label => label.AddContent(55, "Resume Session")));
            actions.CloseComponent();
        }
        else if (status == Core.Sessions.SessionStatus.Completed)
        {
            actions.OpenComponent<MtButton>(56);
            actions.AddComponentParameter(57, "StartIcon", CerberusIcons.Land);
            actions.AddComponentParameter(58, "Href", Cerberus.Components.Sessions.SessionRoutes.Land(_session.Id, null));
            actions.AddComponentParameter(59, "Size", Size.Small);
            actions.AddAttribute(60, "ChildContent", (RenderFragment)(label => label.AddContent(61, "Review and Land")));
            actions.CloseComponent();
        }
        else if (status == Core.Sessions.SessionStatus.Landed)
        {
            actions.OpenComponent<MtButton>(62);
            actions.AddComponentParameter(63, "Variant", Variant.Outlined);
            actions.AddComponentParameter(64, "StartIcon", CerberusIcons.Land);
            actions.AddComponentParameter(65, "Href", Cerberus.Components.Sessions.SessionRoutes.Land(_session.Id, null));
            actions.AddComponentParameter(66, "Size", Size.Small);
            actions.AddAttribute(67, "ChildContent", (RenderFragment)(label => label.AddContent(68, "View Landing")));
            actions.CloseComponent();
        }

        // The menu holds Add Task, Add Agent and, below a divider, Delete Session.
        actions.OpenComponent<CerberusMenu>(69);
        actions.AddComponentParameter(70, "Icon", CerberusIcons.More);
        actions.AddComponentParameter(71, "Size", Size.Small);
        actions.AddAttribute(72, "ChildContent", (RenderFragment)(menu =>
        {
            menu.OpenComponent<MudMenuItem>(73);
            menu.AddComponentParameter(74, "Icon", CerberusIcons.Add);
            menu.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddTaskDialogAsync));
            menu.AddAttribute(76, "ChildContent", (RenderFragment)(label => label.AddContent(77, "Add Task")));
            menu.CloseComponent();

            menu.OpenComponent<MudMenuItem>(79);
            menu.AddComponentParameter(80, "Icon", CerberusIcons.Agent);
            menu.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddAgentDialogAsync));
            menu.AddAttribute(82, "ChildContent", (RenderFragment)(label => label.AddContent(83, "Add Agent")));
            menu.CloseComponent();

            menu.OpenComponent<MudDivider>(85);
            menu.CloseComponent();

            menu.OpenComponent<MudMenuItem>(87);
            menu.AddComponentParameter(88, "Icon", CerberusIcons.Delete);
            menu.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteSessionAsync));
            menu.AddAttribute(90, "ChildContent", (RenderFragment)(label => label.AddContent(91, "Delete Session")));
            menu.CloseComponent();
        }));
        actions.CloseComponent();
    }

    /// <summary>
    /// Emits the stats row contents in order: task count, agent counts, total cost, active time,
    /// and the start time when one exists.
    /// </summary>
    private void BuildStats(RenderTreeBuilder stats)
    {
        stats.OpenComponent<MudStack>(98);
        stats.AddComponentParameter(99, "Row", true);
        stats.AddComponentParameter(100, "AlignItems", AlignItems.Center);
        stats.AddComponentParameter(101, "Spacing", 1);
        stats.AddAttribute(102, "ChildContent", (RenderFragment)(stat =>
        {
            stat.OpenComponent<MudIcon>(103);
            stat.AddComponentParameter(104, "Icon", CerberusIcons.Task);
            stat.AddComponentParameter(105, "Size", Size.Small);
            stat.AddComponentParameter(106, "Color", Color.Secondary);
            stat.CloseComponent();

            stat.OpenComponent<MudText>(108);
            stat.AddComponentParameter(109, "Typo", Typo.body2);
            stat.AddComponentParameter(110, "Color", Color.Secondary);
            stat.AddAttribute(111, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(112, _tasks.Count);
                text.AddContent(113, " task");
                // Pluralizes everything except exactly one: 0 gives "0 tasks", 1 gives "1 task", 4
                // gives "4 tasks".
                text.AddContent(114, _tasks.Count != 1 ? "s" : "");
            }));
            stat.CloseComponent();
        }));
        stats.CloseComponent();

        stats.OpenComponent<MudStack>(116);
        stats.AddComponentParameter(117, "Row", true);
        stats.AddComponentParameter(118, "AlignItems", AlignItems.Center);
        stats.AddComponentParameter(119, "Spacing", 1);
        stats.AddComponentParameter(120, "Class", "session-stat-agents");
        stats.AddAttribute(121, "ChildContent", (RenderFragment)(stat =>
        {
            stat.OpenComponent<MudIcon>(122);
            stat.AddComponentParameter(123, "Icon", CerberusIcons.Agent);
            stat.AddComponentParameter(124, "Size", Size.Small);
            stat.AddComponentParameter(125, "Color", Color.Secondary);
            stat.CloseComponent();

            stat.OpenComponent<MudText>(127);
            stat.AddComponentParameter(128, "Typo", Typo.body2);
            stat.AddComponentParameter(129, "Color", Color.Secondary);
            stat.AddAttribute(130, "ChildContent", (RenderFragment)(text =>
            {
                if (_agents.Count == 0)
                {
                    text.AddContent(131, "No agents");
                    return;
                }
                // Finished is derived as total minus running, so any agent not live is counted as
                // finished.
                text.AddContent(132, $"{RunningAgentCount} running, {_agents.Count - RunningAgentCount} finished");
            }));
            stat.CloseComponent();
        }));
        stats.CloseComponent();

        stats.OpenComponent<MudStack>(134);
        stats.AddComponentParameter(135, "Row", true);
        stats.AddComponentParameter(136, "AlignItems", AlignItems.Center);
        stats.AddComponentParameter(137, "Spacing", 1);
        stats.AddComponentParameter(138, "Class", "session-stat-cost");
        stats.AddAttribute(139, "ChildContent", (RenderFragment)(stat =>
        {
            stat.OpenComponent<MudIcon>(140);
            stat.AddComponentParameter(141, "Icon", CerberusIcons.Cost);
            stat.AddComponentParameter(142, "Size", Size.Small);
            stat.AddComponentParameter(143, "Color", Color.Secondary);
            stat.CloseComponent();

            stat.OpenComponent<MudText>(145);
            stat.AddComponentParameter(146, "Typo", Typo.body2);
            stat.AddComponentParameter(147, "Color", Color.Secondary);
            stat.AddAttribute(148, "ChildContent", (RenderFragment)(text =>
                text.AddContent(149, Mythetech.Agents.Components.Transcript.AgentEntryView.FormatCost(TotalCostUsd))));
            stat.CloseComponent();
        }));
        stats.CloseComponent();

        stats.OpenComponent<MudTooltip>(151);
        // ActiveTime is computed from task status history and the current time, not from agent run
        // times directly.
        stats.AddComponentParameter(152, "Text", "Wall clock time while any agent was at work; overlapping agents count once");
        stats.AddAttribute(153, "ChildContent", (RenderFragment)(tooltip =>
        {
            tooltip.OpenComponent<MudStack>(154);
            tooltip.AddComponentParameter(155, "Row", true);
            tooltip.AddComponentParameter(156, "AlignItems", AlignItems.Center);
            tooltip.AddComponentParameter(157, "Spacing", 1);
            tooltip.AddComponentParameter(158, "Class", "session-stat-active");
            tooltip.AddAttribute(159, "ChildContent", (RenderFragment)(stat =>
            {
                stat.OpenComponent<MudIcon>(160);
                stat.AddComponentParameter(161, "Icon", CerberusIcons.Timer);
                stat.AddComponentParameter(162, "Size", Size.Small);
                stat.AddComponentParameter(163, "Color", Color.Secondary);
                stat.CloseComponent();

                stat.OpenComponent<MudText>(165);
                stat.AddComponentParameter(166, "Typo", Typo.body2);
                stat.AddComponentParameter(167, "Color", Color.Secondary);
                stat.AddAttribute(168, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(169, Cerberus.Components.Sessions.SessionDuration.Format(ActiveTime));
                    text.AddContent(170, " active");
                }));
                stat.CloseComponent();
            }));
            tooltip.CloseComponent();
        }));
        stats.CloseComponent();

        // Sessions never started have no start time, so the line is omitted entirely.
        if (_session!.StartedAt.HasValue)
        {
            stats.OpenComponent<MudText>(171);
            stats.AddComponentParameter(172, "Typo", Typo.body2);
            stats.AddComponentParameter(173, "Color", Color.Secondary);
            stats.AddAttribute(174, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(175, "Started ");
                // The UTC start time is converted to local time and formatted with the general
                // short date and time pattern of the current culture.
                text.AddContent(176, _session!.StartedAt!.Value.ToLocalTime().ToString("g"));
            }));
            stats.CloseComponent();
        }
    }

    /// <summary>
    /// Explains why the grid is empty: a session still in Created has not spawned agents, any other
    /// status is reported as all agents having completed.
    /// </summary>
    private void BuildEmptyAgents(RenderTreeBuilder builder)
    {
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "empty-agents");
        builder.AddAttribute(186, ScopeAttribute);
        builder.OpenComponent<MudStack>(187);
        builder.AddComponentParameter(188, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(189, "Spacing", 3);
        builder.AddAttribute(190, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIcon>(191);
            content.AddComponentParameter(192, "Icon", CerberusIcons.Agent);
            content.AddComponentParameter(193, "Size", Size.Large);
            content.AddComponentParameter(194, "Color", Color.Secondary);
            content.CloseComponent();

            content.OpenComponent<MudText>(196);
            content.AddComponentParameter(197, "Typo", Typo.h6);
            content.AddComponentParameter(198, "Color", Color.Secondary);
            content.AddAttribute(199, "ChildContent", (RenderFragment)(text => text.AddContent(200, "No agents running")));
            content.CloseComponent();

            content.OpenComponent<MudText>(202);
            content.AddComponentParameter(203, "Typo", Typo.body2);
            content.AddComponentParameter(204, "Color", Color.Secondary);
            content.AddAttribute(205, "ChildContent", (RenderFragment)(text =>
            {
                if (_session!.Status == Core.Sessions.SessionStatus.Created)
                {
                    text.AddContent(206, "Start the session to spawn agents");
                    return;
                }
                text.AddContent(207, "All agents have completed their work");
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one card: a clickable navigation area with header, assigned task and preview lines,
    /// then an approval section outside that area, then a footer of icon buttons.
    /// </summary>
    private void BuildAgentCard(RenderTreeBuilder builder, Core.Sessions.AgentSession agent)
    {
        builder.OpenElement(211, "div");
        // Without a pending approval the class ends with a trailing space, since concatenating
        // null adds nothing.
        builder.AddAttribute(212, "class", "agent-card " + (PendingFor(agent) is not null ? "agent-card-attention" : null));
        builder.AddAttribute(213, ScopeAttribute);
        // Keying by agent Id keeps each card's child components, including approval input, tied to
        // the same agent across re-renders.
        builder.SetKey(agent.Id);

        builder.OpenElement(214, "div");
        builder.AddAttribute(215, "class", "agent-card-nav");
        builder.AddAttribute(216, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => NavigateToAgent(agent)));
        builder.AddAttribute(217, ScopeAttribute);

        builder.OpenElement(218, "div");
        builder.AddAttribute(219, "class", "agent-card-header");
        builder.AddAttribute(220, ScopeAttribute);
        builder.OpenComponent<MudStack>(221);
        builder.AddComponentParameter(222, "Row", true);
        builder.AddComponentParameter(223, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(224, "Spacing", 2);
        builder.AddAttribute(225, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<MudIcon>(226);
            header.AddComponentParameter(227, "Icon", CerberusIcons.Agent);
            header.AddComponentParameter(228, "Color", GetAgentColor(agent));
            header.AddComponentParameter(229, "Size", Size.Small);
            header.CloseComponent();

            header.OpenComponent<MudText>(231);
            header.AddComponentParameter(232, "Typo", Typo.subtitle2);
            header.AddComponentParameter(233, "Class", "text-truncate");
            header.AddAttribute(234, "ChildContent", (RenderFragment)(text => text.AddContent(235, agent.Name)));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudBadge>(237);
        builder.AddComponentParameter(238, "Color", Color.Warning);
        builder.AddComponentParameter(239, "Overlap", true);
        builder.AddComponentParameter(240, "Dot", true);
        // The warning dot over the state badge appears only while the agent has a pending
        // approval.
        builder.AddComponentParameter(241, "Visible", PendingFor(agent) is not null);
        builder.AddAttribute(242, "ChildContent", (RenderFragment)(dot =>
        {
            dot.OpenComponent<MtBadge>(243);
            dot.AddComponentParameter(244, "Size", Size.Small);
            dot.AddComponentParameter(245, "Color", GetAgentColor(agent));
            dot.AddComponentParameter(246, "Variant", Variant.Outlined);
            dot.AddAttribute(247, "ChildContent", (RenderFragment)(badge => badge.AddContent(248, agent.State)));
            dot.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // The task line appears only when the assigned task is among the loaded session tasks, so
        // it disappears when the task load fails.
        if (agent.AssignedTaskId.HasValue)
        {
            var task = _tasks.FirstOrDefault(t => t.Id == agent.AssignedTaskId);
            if (task is not null)
            {
                builder.OpenComponent<MudStack>(249);
                builder.AddComponentParameter(250, "Row", true);
                builder.AddComponentParameter(251, "AlignItems", AlignItems.Center);
                builder.AddComponentParameter(252, "Spacing", 1);
                builder.AddComponentParameter(253, "Class", "agent-task");
                builder.AddAttribute(254, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudIcon>(255);
                    row.AddComponentParameter(256, "Icon", CerberusIcons.Task);
                    row.AddComponentParameter(257, "Size", Size.Small);
                    row.AddComponentParameter(258, "Color", Color.Secondary);
                    row.CloseComponent();

                    row.OpenComponent<MudText>(260);
                    row.AddComponentParameter(261, "Typo", Typo.caption);
                    row.AddComponentParameter(262, "Class", "text-truncate");
                    row.AddAttribute(263, "ChildContent", (RenderFragment)(text => text.AddContent(264, task.Title)));
                    row.CloseComponent();
                }));
                builder.CloseComponent();
            }
        }

        builder.OpenElement(265, "div");
        builder.AddAttribute(266, "class", "agent-preview");
        builder.AddAttribute(267, ScopeAttribute);
        // Agents without a preview entry yet render no preview lines.
        foreach (var entry in _previews.GetValueOrDefault(agent.Id) ?? Array.Empty<Mythetech.Agents.Conversations.AgentEntry>())
        {
            builder.OpenElement(268, "div");
            builder.AddAttribute(269, "class", "preview-line text-truncate");
            builder.AddAttribute(270, ScopeAttribute);
            builder.AddContent(271, entry.Text);
            builder.CloseElement();
        }
        // The attention reason is appended after the transcript lines in the same preview block.
        if (agent.NeedsAttention)
        {
            builder.OpenElement(272, "div");
            builder.AddAttribute(273, "class", "preview-line error text-truncate");
            builder.AddAttribute(274, ScopeAttribute);
            builder.AddContent(275, agent.AttentionReason);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // The approval area sits outside the navigation div, so answering a request does not open
        // the agent page.
        var approval = PendingFor(agent);
        if (approval is not null)
        {
            builder.OpenElement(276, "div");
            builder.AddAttribute(277, "class", "agent-card-approval");
            // Stops click events from bubbling past the approval area to enclosing elements.
            builder.AddEventStopPropagationAttribute(278, "onclick", true);
            builder.AddAttribute(279, ScopeAttribute);
            // Questions get a card without allow-always options; both card types pass the attempt
            // count so a failed answer resets their input.
            if (approval.IsQuestion)
            {
                builder.OpenComponent<AgentQuestionCard>(280);
                builder.AddComponentParameter(281, "Approval", approval);
                builder.AddComponentParameter(282, "OnDecision", EventCallback.Factory.Create<AgentApprovalAnswer>(this,
                    answer => DecideAsync(agent.Id, answer.Approval.RequestId, answer.Decision, null)));
                builder.AddComponentParameter(283, "Attempt", GetAttempt(agent.Id));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<AgentApprovalCard>(284);
                builder.AddComponentParameter(285, "Approval", approval);
                builder.AddComponentParameter(286, "OnDecision", EventCallback.Factory.Create<AgentApprovalAnswer>(this,
                    answer => DecideAsync(agent.Id, answer.Approval.RequestId, answer.Decision, null)));
                // Sends a fixed ApprovalDecision(true, null, null) together with the patterns the
                // card returns, which the runtime receives as the remember patterns.
                builder.AddComponentParameter(287, "OnAllowAlways", EventCallback.Factory.Create<AgentAllowAlways>(this,
                    answer => DecideAsync(agent.Id, answer.Approval.RequestId,
                        new Mythetech.Agents.Conversations.ApprovalDecision(true, null, null), answer.Patterns)));
                // Computed by the runtime for this agent and approval at every render.
                builder.AddComponentParameter(288, "AllowAlwaysPatterns", AgentRuntime.AllowAlwaysPatterns(agent.Id, approval));
                builder.AddComponentParameter(289, "Attempt", GetAttempt(agent.Id));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        builder.OpenElement(290, "div");
        builder.AddAttribute(291, "class", "agent-card-footer");
        builder.AddAttribute(292, ScopeAttribute);
        // The Changes button appears only when the agent has a worktree, i.e. a non-empty
        // WorktreeId.
        if (agent.WorktreeId != Guid.Empty)
        {
            builder.OpenComponent<MtIconButton>(293);
            builder.AddComponentParameter(294, "Icon", CerberusIcons.Diff);
            builder.AddComponentParameter(295, "Size", Size.Small);
            builder.AddComponentParameter(296, "Tooltip", "Changes");
            builder.AddComponentParameter(297, "OnClick", EventCallback.Factory.Create(this,
                () => NavigationManager.NavigateTo(Cerberus.Components.Worktrees.WorktreeRoutes.Changes(agent.WorktreeId))));
            builder.CloseComponent();
        }
        // This button opens the same agent page as clicking the card's navigation area.
        builder.OpenComponent<MtIconButton>(298);
        builder.AddComponentParameter(299, "Icon", CerberusIcons.OpenInFull);
        builder.AddComponentParameter(300, "Size", Size.Small);
        builder.AddComponentParameter(301, "Color", Color.Primary);
        builder.AddComponentParameter(302, "Tooltip", "Open this agent");
        builder.AddComponentParameter(303, "OnClick", EventCallback.Factory.Create(this, () => NavigateToAgent(agent)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    #endregion
}

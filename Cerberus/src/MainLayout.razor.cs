/*
 * Renders the desktop shell around the routed page: a title bar with the app label, breadcrumbs
 * and update indicator, the native-menu and command-provider components, a mini drawer, the page
 * `Body`, and a status bar. Sessions, agents and the workspace name are held as fields. They are
 * loaded in `OnInitializedAsync` and reloaded when message-bus events arrive. Tasks and plans are
 * read straight from `ShellDataState` on each render. Bus handlers use `InvokeAsync` to reach the
 * renderer's context before touching navigation or fields, then re-render. Every subscription made
 * in `OnInitializedAsync` is removed in `DisposeAsync`, so the two lists must be changed together.
 */
using Cerberus.Components.Agents;
using Cerberus.Components.Create;
using Cerberus.Components.Infrastructure;
using Cerberus.Components.Infrastructure.Breadcrumbs;
using Cerberus.Components.Licensing;
using Cerberus.Components.NativeMenu;
using Cerberus.Components.Sessions;
using Cerberus.Components.Shell;
using Cerberus.Components.Updates;
using Cerberus.Core.Notifications.Events;
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Workspaces.Events;
using Mythetech.Framework.Desktop.Updates;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.MessageBus;
using Cerberus.Components.Dialogs;
using Cerberus.Core.Sessions.Events;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Cerberus;

/// <summary>
/// The main layout component for Cerberus Desktop.
/// Implements IAsyncDisposable to properly clean up event subscriptions.
/// </summary>
public class MainLayout : LayoutComponentBase, IAsyncDisposable, IConsumer<WorkspaceChangedEvent>, IConsumer<WorkspaceRenamedEvent>, IConsumer<SessionsChangedEvent>, IConsumer<NavigateTo>, IConsumer<AgentAttentionActivated>, IConsumer<RunActivated>
{
    /// <summary>
    /// Added as a valueless attribute only to the plain `div` elements this class builds itself;
    /// components rendered from here do not receive it.
    /// </summary>
    private const string CssScope = "b-bc155kphds";

    /// <summary>
    /// Shared by the `MudDrawer` and `CerberusAppDrawer`, so either one can change it and the next
    /// render passes the new value to both.
    /// </summary>
    private bool _drawerOpen;
    private string? _activePanelId;
    private string? _workspaceName;
    /// <summary>
    /// Starts empty rather than null because Blazor can render before `OnInitializedAsync`
    /// finishes, at its first await, and the drawer and status bar read these lists on that render.
    /// </summary>
    private IReadOnlyList<Session> _sessions = [];
    private IReadOnlyList<AgentSession> _allAgents = [];

    [Inject]
    private ShellDataState State { get; set; } = null!;

    [Inject]
    private BreadcrumbService Crumbs { get; set; } = null!;

    [Inject]
    private AgentHighlightState HighlightState { get; set; } = null!;

    [Inject]
    private Mythetech.Framework.Infrastructure.Smoke.ISmokeTestContext SmokeTest { get; set; } = null!;

    [Inject]
    private IUpdateService UpdateService { get; set; } = null!;

    [Inject]
    private IAsyncInitializationHost InitHost { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private IMessageBus MessageBus { get; set; } = null!;

    [Inject]
    private IWorktreeService WorktreeService { get; set; } = null!;

    [Inject]
    private ISessionManager SessionManager { get; set; } = null!;

    [Inject]
    private ISessionService SessionService { get; set; } = null!;

    [Inject]
    private IWorkspaceService WorkspaceService { get; set; } = null!;

    /// <summary>
    /// Sequence numbers are fixed literals, unique within each builder, so Blazor's diffing can
    /// match frames between renders. A new frame needs its own number in the same builder, while
    /// nested fragments number from 0 again.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Mythetech.Framework.Desktop.Components.Providers.AldaniaProviders>(0);
        builder.CloseComponent();

        builder.OpenComponent<Mythetech.Agents.Components.AgentLinkInterceptor>(1);
        builder.CloseComponent();

        builder.OpenComponent<MudLayout>(2);
        builder.AddComponentParameter(3, "Class", "custom-title-bar-layout");
        builder.AddAttribute(4, "ChildContent", new RenderFragment(BuildLayoutContent));
        builder.CloseComponent();

        builder.OpenComponent<CerberusStatusBar>(5);
        // Counts the filtered `_sessions` list, so sessions of kinds excluded in `RefreshSessions`
        // are not counted.
        builder.AddComponentParameter(6, "SessionCount", _sessions.Count);
        // The status bar shows only the important-task count, not the size of `State.Tasks`.
        builder.AddComponentParameter(7, "TaskCount", State.ImportantTasks.Count);
        builder.AddComponentParameter(8, "WorkspaceName", _workspaceName);
        builder.AddComponentParameter(9, "HasOpenWorkspace", WorkspaceService.HasOpenWorkspace);
        builder.CloseComponent();
    }

    private void BuildLayoutContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Hermes.Blazor.Components.HermesTitleBar>(0);
        builder.AddComponentParameter(1, "Height", 38);
        builder.AddAttribute(2, "ChildContent", new RenderFragment(BuildTitleBarContent));
        builder.CloseComponent();

        builder.OpenComponent<NativeMenuDispatcher>(3);
        builder.CloseComponent();
        builder.OpenComponent<NativeMenuStateUpdater>(4);
        builder.CloseComponent();
        builder.OpenComponent<MenuCommandProvider>(5);
        builder.CloseComponent();
        builder.OpenComponent<CreateCommandProvider>(6);
        builder.CloseComponent();
        builder.OpenComponent<SessionCommandProvider>(7);
        builder.CloseComponent();
        builder.OpenComponent<LicenseCommandProvider>(8);
        builder.CloseComponent();

        builder.OpenComponent<MudDrawer>(9);
        builder.AddComponentParameter(10, "Variant", DrawerVariant.Mini);
        builder.AddComponentParameter(11, "Style", "overflow: hidden;");
        builder.AddComponentParameter(12, "Open", _drawerOpen);
        // An `EventCallback` created with `this` as receiver re-renders this layout after it runs,
        // which is how a drawer toggle reaches `CerberusAppDrawer`'s `IsOpen`.
        builder.AddComponentParameter(13, "OpenChanged", EventCallback.Factory.Create<bool>(this, open => { _drawerOpen = open; }));
        builder.AddAttribute(14, "ChildContent", new RenderFragment(BuildDrawerContent));
        builder.CloseComponent();

        builder.OpenComponent<MudMainContent>(15);
        builder.AddComponentParameter(16, "Class", "d-flex flex-column main-content");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "flex-grow-1 body-scroll");
            content.AddAttribute(2, CssScope);
            // `Body` is the page chosen by the router, placed inside the scrolling div.
            content.AddContent(3, Body);
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    private void BuildTitleBarContent(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "cerberus-title-bar-content");
        builder.AddAttribute(2, CssScope);

        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(5, "Class", "app-header-font cerberus-title-bar-label no-drag");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Cerberus")));
        builder.CloseComponent();

        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "no-drag cerberus-title-bar-breadcrumbs");
        builder.AddAttribute(9, CssScope);
        builder.OpenComponent<MudBreadcrumbs>(10);
        builder.AddComponentParameter(11, "Class", "cerberus-breadcrumbs");
        // Copies the breadcrumbs into a new list on each render. Changes to the service only
        // appear when `OnBreadcrumbsChanged` triggers the next render.
        builder.AddComponentParameter(12, "Items", Crumbs.Breadcrumbs.ToList());
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<UpdateIndicator>(13);
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Everything the drawer shows comes from this layout: sessions and agents from the fields,
    /// tasks and plans from `State`. Its actions come back as callbacks to methods here.
    /// </summary>
    private void BuildDrawerContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CerberusAppDrawer>(0);
        builder.AddComponentParameter(1, "Sessions", _sessions);
        builder.AddComponentParameter(2, "Tasks", State.Tasks);
        builder.AddComponentParameter(3, "ImportantTasks", State.ImportantTasks);
        builder.AddComponentParameter(4, "Plans", State.Plans);
        builder.AddComponentParameter(5, "Agents", _allAgents);
        builder.AddComponentParameter(6, "HasOpenWorkspace", WorkspaceService.HasOpenWorkspace);
        builder.AddComponentParameter(7, "OnOpenSettings", EventCallback.Factory.Create(this, OpenSettingsDialogAsync));
        builder.AddComponentParameter(8, "OnAgentSelected", EventCallback.Factory.Create<AgentSession>(this, OnAgentSelected));
        builder.AddComponentParameter(9, "OnTaskSelected", EventCallback.Factory.Create<CerberusTask>(this, NavigateToTask));
        builder.AddComponentParameter(10, "OnPlanSelected", EventCallback.Factory.Create<CerberusPlan>(this, NavigateToPlan));
        builder.AddComponentParameter(11, "OnDeleteWorktree", EventCallback.Factory.Create<Worktree>(this, DeleteWorktreeAsync));
        builder.AddComponentParameter(12, "IsOpen", _drawerOpen);
        builder.AddComponentParameter(13, "IsOpenChanged", EventCallback.Factory.Create<bool>(this, open => { _drawerOpen = open; }));
        builder.AddComponentParameter(14, "ActivePanelId", _activePanelId);
        builder.AddComponentParameter(15, "ActivePanelIdChanged", EventCallback.Factory.Create<string>(this, panelId => { _activePanelId = panelId; }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Subscribes before loading anything, so events published during the loads are not missed.
    /// Sessions must be loaded into both services before `RefreshSessions` reads them.
    /// `State.RefreshAsync` runs last, and its completion triggers the render that shows the loaded
    /// data.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribe to workspace, session and navigation events
        MessageBus.Subscribe<WorkspaceChangedEvent>(this);
        MessageBus.Subscribe<WorkspaceRenamedEvent>(this);
        MessageBus.Subscribe<SessionsChangedEvent>(this);
        MessageBus.Subscribe<NavigateTo>(this);
        MessageBus.Subscribe<AgentAttentionActivated>(this);
        MessageBus.Subscribe<RunActivated>(this);
        Crumbs.BreadcrumbsChanged += OnBreadcrumbsChanged;

        // Subscribe to the shell data snapshot rather than tracking CRUD topics.
        State.StateChanged += OnShellDataChanged;

        // Null when no workspace is open, and the status bar receives that value as is.
        UpdateWorkspaceName();

        // Load sessions for the current workspace
        await SessionManager.LoadSessionsAsync();
        await SessionService.LoadAgentSessionsAsync();
        RefreshSessions();

        await State.RefreshAsync();
    }

    /// <summary>
    /// Runs only once, after the first render: the initialization host runs first, then the startup
    /// update check.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await InitHost.InitializeAsync();

            // Check for updates on startup (desktop only) — suppressed while
            // a smoke test is driving the app, so the update provider isn't even
            // queried.
            if (!SmokeTest.IsEnabled)
            {
                await UpdateService.CheckForUpdatesOnStartupAsync();
            }
        }
    }

    async Task IConsumer<NavigateTo>.Consume(NavigateTo message)
    {
        // Bus messages can arrive off the renderer's context, so navigation is dispatched through
        // `InvokeAsync`.
        await InvokeAsync(() => NavigationManager.NavigateTo(message.Route));
    }

    async Task IConsumer<RunActivated>.Consume(RunActivated message)
    {
        // The route comes from the run id alone; no session lookup is made.
        await InvokeAsync(() => NavigationManager.NavigateTo(Cerberus.Components.Runs.RunRoutes.For(message.RunId)));
    }

    // A platform activation of an attention request (the OS notification's
    // Open button or body click). The route decision is the pure
    // AttentionActivationRouter; the effectful steps follow it.
    async Task IConsumer<AgentAttentionActivated>.Consume(AgentAttentionActivated message)
    {
        await InvokeAsync(() =>
        {
            var currentPath = "/" + NavigationManager.ToBaseRelativePath(NavigationManager.Uri).Split('?')[0];
            var agentSession = SessionService.GetSession(message.AgentId);
            // An unknown agent id gives a null route; the router then sends the user to the agents
            // list, so the non-null assertion below holds.
            var agentRoute = agentSession is not null
                ? AgentRoutes.For(
                    agentSession.SessionId,
                    agentSession.Id,
                    SessionManager.GetSession(agentSession.SessionId)?.Kind == SessionKind.Run)
                : null;
            var activation = AttentionActivationRouter.Decide(currentPath, agentRoute);

            // The cases without navigation only highlight, leaving the current page in place. Any
            // other value does nothing except re-render.
            switch (activation)
            {
                case AttentionActivation.NavigateToAgent:
                    NavigationManager.NavigateTo(agentRoute!);
                    break;
                case AttentionActivation.AlreadyViewing:
                case AttentionActivation.HighlightOnly:
                    HighlightState.Highlight(message.AgentId);
                    break;
                case AttentionActivation.NavigateToAgents:
                    NavigationManager.NavigateTo("/agents");
                    // The highlight is set right after navigation is requested, so the agents list
                    // can mark the agent once it shows.
                    HighlightState.Highlight(message.AgentId);
                    break;
            }

            StateHasChanged();
        });
    }

    private void OnBreadcrumbsChanged()
    {
        StateHasChanged();
    }

    /// <summary>
    /// Returns the `InvokeAsync` task so the raiser of `StateChanged` can await the re-render,
    /// which runs on the renderer's context.
    /// </summary>
    private Task OnShellDataChanged() => InvokeAsync(StateHasChanged);

    async Task IConsumer<WorkspaceChangedEvent>.Consume(WorkspaceChangedEvent message)
    {
        // Repeats the startup load order for the new workspace: name, both session services, then
        // the session fields, then shell data.
        await InvokeAsync(async () =>
        {
            UpdateWorkspaceName();

            // Reload sessions for the new workspace
            await SessionManager.LoadSessionsAsync();
            await SessionService.LoadAgentSessionsAsync();
            RefreshSessions();

            // Refresh all shell data for the new workspace
            await State.RefreshAsync();

            StateHasChanged();
        });
    }

    async Task IConsumer<WorkspaceRenamedEvent>.Consume(WorkspaceRenamedEvent message)
    {
        await InvokeAsync(() =>
        {
            // A rename changes only the displayed name, so no sessions or shell data are reloaded.
            UpdateWorkspaceName();
            StateHasChanged();
        });
    }

    async Task IConsumer<SessionsChangedEvent>.Consume(SessionsChangedEvent message)
    {
        await InvokeAsync(() =>
        {
            // Reads from the session services without reloading them; the event implies they
            // already hold the new sessions.
            RefreshSessions();
            StateHasChanged();
            return Task.CompletedTask;
        });
    }

    private void UpdateWorkspaceName()
    {
        _workspaceName = WorkspaceService.CurrentWorkspace?.Name;
    }

    private void RefreshSessions()
    {
        // A new list replaces `_sessions` instead of changing the list the children already hold.
        var items = new List<Session>();
        // OnlySessions filters the manager's sessions, so runs and other kinds it excludes
        // never appear in the drawer or the status-bar count.
        items.AddRange(SessionKinds.OnlySessions(SessionManager.GetSessions()));

        _sessions = items;
        // Agents are not filtered, so agents of every session kind, runs included, reach the
        // drawer.
        _allAgents = SessionService.GetSessions();
    }

    private void NavigateToTask(CerberusTask task)
    {
        // Navigate to the tasks page - task selection happens within the tasks page
        NavigationManager.NavigateTo("/tasks");
    }

    private void NavigateToPlan(CerberusPlan plan)
    {
        // Navigate to the plans page - plan selection happens within the plans page
        NavigationManager.NavigateTo("/plans");
    }

    private async Task DeleteWorktreeAsync(Worktree worktree)
    {
        await WorktreeService.RefreshStatusAsync(worktree.Id);
        // The status is refreshed first so the check sees the worktree's current state. If the
        // worktree can no longer be found, `hasChanges` is false and the plain prompt is shown.
        var hasChanges = (await WorktreeService.GetWorktreeAsync(worktree.Id))?.Status == WorktreeStatus.HasChanges;
        var message = hasChanges
            ? $"This worktree has uncommitted changes. Are you sure you want to delete '{worktree.Name}'?"
            : $"Are you sure you want to delete worktree '{worktree.Name}'?";

        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Worktree",
            message,
            yesText: hasChanges ? "Force Delete" : "Delete",
            cancelText: "Cancel");

        // `ShowMessageBoxAsync` returns a nullable bool, and null comes from dismissing the box,
        // so only an explicit yes deletes.
        if (confirmed == true)
        {
            // The same flag that switched the button to "Force Delete" is passed as the second
            // argument, so forcing only happens after the user has seen the uncommitted-changes
            // warning.
            await WorktreeService.DeleteWorktreeAsync(worktree.Id, hasChanges);
        }
    }

    /// <summary>
    /// Settings are not opened here; the request is published for whichever consumer handles
    /// `OpenSettings`.
    /// </summary>
    private Task OpenSettingsDialogAsync() => MessageBus.PublishAsync(OpenSettings.At());

    /// <summary>
    /// Uses the two-argument `AgentRoutes.For`, unlike the attention handler, which also passes
    /// whether the parent session is a run.
    /// </summary>
    private void OnAgentSelected(AgentSession agent)
    {
        // Navigate to the agent detail page
        NavigationManager.NavigateTo(AgentRoutes.For(agent.SessionId, agent.Id));
    }

    /// <summary>
    /// Mirrors each subscription in `OnInitializedAsync`. Nothing here awaits, so an already
    /// completed `ValueTask` is returned.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Unsubscribe from all message bus events to prevent memory leaks
        MessageBus.Unsubscribe<WorkspaceChangedEvent>(this);
        MessageBus.Unsubscribe<WorkspaceRenamedEvent>(this);
        MessageBus.Unsubscribe<SessionsChangedEvent>(this);
        MessageBus.Unsubscribe<NavigateTo>(this);
        MessageBus.Unsubscribe<AgentAttentionActivated>(this);
        MessageBus.Unsubscribe<RunActivated>(this);
        Crumbs.BreadcrumbsChanged -= OnBreadcrumbsChanged;
        State.StateChanged -= OnShellDataChanged;

        return ValueTask.CompletedTask;
    }
}

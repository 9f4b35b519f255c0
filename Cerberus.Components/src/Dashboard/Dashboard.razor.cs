/*
 * Builds the dashboard page by hand with a RenderTreeBuilder and picks what to show from the
 * injected DashboardState: an error alert, a progress bar, the pulse view of metrics, or the
 * get-started view. The component subscribes to the state's StateChanged event when it initializes
 * and unsubscribes in Dispose, re-rendering through InvokeAsync each time the event fires. On
 * first load it sends the user to the root route when no workspace is open; otherwise it asks the
 * state to refresh if its data is stale. User actions either change the state (range, retry),
 * publish commands on the message bus, open a dialog, or navigate.
 */
using Cerberus.Components.Agents;
using Cerberus.Components.Create.Commands;
using Cerberus.Components.Dialogs;
using Cerberus.Components.Plans;
using Cerberus.Components.Sessions;
using Cerberus.Components.Shared;
using Cerberus.Components.Verify;
using Cerberus.Components.Theme;
using Cerberus.Core.Dashboard;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Agents.Components.Transcript;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// Dispose removes the handler from the injected state, so the state stops calling StateHasChanged
/// on this component once it is gone.
/// </summary>
[Route("/dashboard")]
public class Dashboard : ComponentBase, IDisposable
{
    /// <summary>
    /// Day counts offered by the range toggle. Each value is both the item's Value and its render
    /// key, and a chosen value goes straight to State.SetRangeAsync.
    /// </summary>
    private static readonly int[] Ranges = { 7, 14, 30 };

    /// <summary>
    /// One static fragment, shared by the pulse view when no burndowns exist and by the get-started
    /// view, which always shows it in place of a burndown.
    /// </summary>
    private static readonly RenderFragment NoSessionRunning = builder =>
    {
        builder.OpenComponent<CerberusEmptyState>(0);
        builder.AddComponentParameter(1, "Icon", CerberusIcons.Session);
        builder.AddComponentParameter(2, "Title", "No session running");
        builder.AddComponentParameter(3, "Description", "Tasks remaining over time show here once a session starts.");
        builder.CloseComponent();
    };

    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private IMessageBus MessageBus { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = default!;
    [Inject] private DashboardState State { get; set; } = default!;

    private string WorkspaceName => WorkspaceService.CurrentWorkspace?.Name ?? string.Empty;

    /// <summary>
    /// Repo names are sorted by their Order and joined with commas. For example, projects "api"
    /// with Order 2 and "web" with Order 1 give "web, api".
    /// </summary>
    private string RepoNames =>
        WorkspaceService.CurrentWorkspace is { } workspace
            ? string.Join(", ", workspace.Projects.OrderBy(repo => repo.Order).Select(repo => repo.Name))
            : string.Empty;

    /// <summary>
    /// HasLoaded is checked first so that Snapshot is read only after a load; the null-forgiving
    /// operator depends on that order. The header and the body both use this flag, so the range
    /// toggle appears only when the pulse body does.
    /// </summary>
    private bool ShowsPulse => State.HasLoaded && State.Snapshot!.View == DashboardView.Pulse;

    /// <summary>
    /// Each helper is wrapped in its own region, so the helper's sequence numbers start again at 0
    /// without clashing with the numbers used here.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dashboard-scroll");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dashboard-container");

        builder.OpenRegion(4);
        RenderHeader(builder);
        builder.CloseRegion();

        // The alert depends only on LoadFailed. If a snapshot has also loaded, the body below
        // still renders it under the alert.
        if (State.LoadFailed)
        {
            builder.OpenRegion(5);
            RenderLoadFailed(builder);
            builder.CloseRegion();
        }

        // Before any load, the progress bar shows only while no failure is reported. After a
        // failed first load, only the header and the alert remain.
        if (!State.HasLoaded)
        {
            if (!State.LoadFailed)
            {
                builder.OpenComponent<MudProgressLinear>(6);
                builder.AddComponentParameter(7, "Indeterminate", true);
                builder.AddComponentParameter(8, "Color", Color.Primary);
                builder.CloseComponent();
            }
        }
        else if (ShowsPulse)
        {
            builder.OpenRegion(9);
            RenderPulse(builder, State.Snapshot!);
            builder.CloseRegion();
        }
        else
        {
            // A loaded snapshot whose View is not Pulse falls through to the get-started layout.
            builder.OpenRegion(10);
            RenderGetStarted(builder, State.Snapshot!.GetStarted);
            builder.CloseRegion();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dashboard-header");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dashboard-header-titles");
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h5);
        // The lambda reads WorkspaceName each time it renders, not when the fragment is created.
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, WorkspaceName)));
        builder.CloseComponent();
        builder.OpenComponent<MudText>(7);
        builder.AddComponentParameter(8, "Typo", Typo.caption);
        builder.AddComponentParameter(9, "Color", Color.Secondary);
        builder.AddComponentParameter(10, "ChildContent", (RenderFragment)(content => content.AddContent(0, RepoNames)));
        builder.CloseComponent();
        builder.CloseElement();

        if (ShowsPulse)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "dashboard-range");
            builder.OpenComponent<MudToggleGroup<int>>(13);
            builder.AddComponentParameter(14, "Size", Size.Small);
            builder.AddComponentParameter(15, "Color", Color.Primary);
            builder.AddComponentParameter(16, "Outlined", true);
            // The toggle is driven by State.RangeDays rather than holding its own value. A pick
            // goes to SetRangeAsync, and the shown selection follows the state on the next render.
            builder.AddComponentParameter(17, "Value", State.RangeDays);
            builder.AddComponentParameter(18, "ValueChanged", EventCallback.Factory.Create<int>(this, SetRangeAsync));
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)RenderRanges);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<MtButton>(20);
        builder.AddComponentParameter(21, "Class", "dashboard-new-plan");
        builder.AddComponentParameter(22, "Variant", Variant.Outlined);
        builder.AddComponentParameter(23, "Color", Color.Primary);
        builder.AddComponentParameter(24, "StartIcon", CerberusIcons.Add);
        builder.AddComponentParameter(25, "Size", Size.Small);
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NewPlanAsync));
        builder.AddComponentParameter(27, "ChildContent", (RenderFragment)(content => content.AddContent(0, "New Plan")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// Every loop pass reuses the same sequence numbers, so SetKey(days) tells the items apart.
    /// Each label reads like "7 days".
    /// </summary>
    private void RenderRanges(RenderTreeBuilder builder)
    {
        foreach (var days in Ranges)
        {
            builder.OpenComponent<MudToggleItem<int>>(0);
            builder.AddComponentParameter(1, "Value", days);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment<bool>)(selected => content =>
            {
                content.AddContent(0, days);
                content.AddContent(1, " days");
            }));
            builder.SetKey(days);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Retry calls State.RefreshAsync, which reloads whether or not the data is stale, unlike the
    /// RefreshIfStaleAsync call made on initialization.
    /// </summary>
    private void RenderLoadFailed(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", Severity.Error);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "dashboard-alert-content");
            content.AddMarkupContent(2, "<span>Home could not load the workspace's numbers.</span>");
            content.OpenComponent<MtButton>(3);
            content.AddComponentParameter(4, "Class", "dashboard-retry");
            content.AddComponentParameter(5, "Variant", Variant.Text);
            content.AddComponentParameter(6, "Color", Color.Error);
            content.AddComponentParameter(7, "Size", Size.Small);
            content.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryAsync));
            content.AddComponentParameter(9, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Retry")));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The pulse layout has three parts: a top band with four stat tiles and the next-steps card, a
    /// row with the completed-per-day chart and open tasks, and a grid of burndowns followed by
    /// spend per session.
    /// </summary>
    private void RenderPulse(RenderTreeBuilder builder, DashboardSnapshot snapshot)
    {
        var tiles = snapshot.Tiles;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "dashboard-top");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "dashboard-tiles");

        builder.OpenComponent<StatCard>(4);
        builder.AddComponentParameter(5, "Title", "Tasks completed");
        builder.AddComponentParameter(6, "Value", tiles.Completed.ToString());
        // The subtitle uses snapshot.RangeDays, the range this snapshot was built for, so it can
        // differ from State.RangeDays while a new range is still loading.
        builder.AddComponentParameter(7, "Subtitle", $"in the last {snapshot.RangeDays} days");
        builder.AddComponentParameter(8, "Icon", CerberusIcons.Task);
        builder.AddComponentParameter(9, "IconColor", Color.Success);
        builder.AddComponentParameter(10, "Trend", tiles.CompletedTrend);
        builder.AddComponentParameter(11, "TrendLabel", "Tasks completed per day");
        builder.AddComponentParameter(12, "NavigateTo", "/tasks");
        builder.CloseComponent();

        builder.OpenComponent<StatCard>(13);
        builder.AddComponentParameter(14, "Title", "Median task time");
        // Shows "-" when the tiles carry no median time.
        builder.AddComponentParameter(15, "Value", MedianText(tiles));
        builder.AddComponentParameter(16, "Subtitle", "from picked up to landed");
        builder.AddComponentParameter(17, "Icon", CerberusIcons.Timer);
        builder.AddComponentParameter(18, "Trend", tiles.MedianTaskTimeTrend);
        builder.AddComponentParameter(19, "TrendLabel", "Median task time per day, in minutes");
        builder.CloseComponent();

        builder.OpenComponent<StatCard>(20);
        builder.AddComponentParameter(21, "Title", "First-time pass");
        builder.AddComponentParameter(22, "Value", PassText(tiles));
        // Reads like "3 of 4 tasks" and is rendered even when the share above shows "-".
        builder.AddComponentParameter(23, "Subtitle", $"{tiles.FirstTimePass} of {tiles.Completed} tasks");
        builder.AddComponentParameter(24, "Icon", CerberusIcons.Review);
        builder.AddComponentParameter(25, "IconColor", Color.Info);
        builder.AddComponentParameter(26, "Trend", tiles.FirstTimePassTrend);
        builder.AddComponentParameter(27, "TrendLabel", "First-time pass rate per day");
        // The trend axis is pinned to 0 through 1, matching a per-day pass rate expressed as a
        // fraction.
        builder.AddComponentParameter(28, "TrendMin", (double?)0d);
        builder.AddComponentParameter(29, "TrendMax", (double?)1d);
        builder.CloseComponent();

        builder.OpenComponent<StatCard>(30);
        builder.AddComponentParameter(31, "Title", "Spend");
        builder.AddComponentParameter(32, "Value", AgentEntryView.FormatCost(tiles.SpendUsd));
        builder.AddComponentParameter(33, "Subtitle", SpendText(tiles));
        builder.AddComponentParameter(34, "Icon", CerberusIcons.Cost);
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "dashboard-next-steps");
        builder.OpenComponent<NextStepsCard>(37);
        builder.AddComponentParameter(38, "Steps", snapshot.NextSteps);
        builder.AddComponentParameter(39, "NeedsYouCount", snapshot.NeedsYouCount);
        builder.AddComponentParameter(40, "OnAct", EventCallback.Factory.Create<NextStep>(this, ActAsync));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "dashboard-row");
        builder.OpenComponent<DashboardCard>(43);
        builder.AddComponentParameter(44, "Title", "Completed per day");
        builder.AddComponentParameter(45, "Subtitle", "Tasks that landed on a session branch");
        builder.AddComponentParameter(46, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<CompletedPerDayChart>(0);
            content.AddComponentParameter(1, "Days", snapshot.CompletedPerDay);
            content.AddComponentParameter(2, "Today", snapshot.Today);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.OpenComponent<OpenTasksCard>(47);
        builder.AddComponentParameter(48, "Tasks", snapshot.OpenTasks);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "dashboard-grid");
        // With no burndowns, one placeholder card keeps the grid's first slot filled; otherwise
        // the loop below renders one card per burndown.
        if (snapshot.Burndowns.Count == 0)
        {
            builder.OpenComponent<DashboardCard>(51);
            builder.AddComponentParameter(52, "Title", "Burndown");
            builder.AddComponentParameter(53, "ChildContent", NoSessionRunning);
            builder.CloseComponent();
        }

        foreach (var burndown in snapshot.Burndowns)
        {
            builder.OpenComponent<BurndownCard>(54);
            builder.AddComponentParameter(55, "Burndown", burndown);
            builder.AddComponentParameter(56, "OnOpen", EventCallback.Factory.Create<Guid>(this, OpenSession));
            // Keying on SessionId lets the renderer match each BurndownCard to its session when
            // sessions are added or removed between renders.
            builder.SetKey(burndown.SessionId);
            builder.CloseComponent();
        }

        builder.OpenComponent<SpendBySessionCard>(57);
        builder.AddComponentParameter(58, "Sessions", snapshot.SpendBySession);
        builder.AddComponentParameter(59, "RangeDays", snapshot.RangeDays);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Shown once loaded when the view is not Pulse. It pairs the start/resume/add-task strip with
    /// the readiness list and the same burndown placeholder.
    /// </summary>
    private void RenderGetStarted(RenderTreeBuilder builder, GetStarted model)
    {
        builder.OpenComponent<GetStartedStrip>(0);
        builder.AddComponentParameter(1, "Model", model);
        // The non-generic Create matches the parameterless NewPlanAsync, the same handler the
        // header's New Plan button uses.
        builder.AddComponentParameter(2, "OnStartPlan", EventCallback.Factory.Create(this, NewPlanAsync));
        builder.AddComponentParameter(3, "OnResumePlan", EventCallback.Factory.Create<Guid>(this, OpenPlan));
        builder.AddComponentParameter(4, "OnAddTask", EventCallback.Factory.Create(this, NewTaskAsync));
        builder.CloseComponent();

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "dashboard-row");
        builder.OpenComponent<ReadinessList>(7);
        builder.AddComponentParameter(8, "Model", model);
        builder.AddComponentParameter(9, "OnConfigureClaude", EventCallback.Factory.Create(this, ConfigureClaudeAsync));
        builder.AddComponentParameter(10, "OnSetUpChecks", EventCallback.Factory.Create<WorkspaceProject>(this, SetUpChecksAsync));
        builder.AddComponentParameter(11, "OnChangeReview", EventCallback.Factory.Create(this, ChangeReviewAsync));
        builder.CloseComponent();
        builder.OpenComponent<DashboardCard>(12);
        builder.AddComponentParameter(13, "Title", "Burndown");
        builder.AddComponentParameter(14, "ChildContent", NoSessionRunning);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// The subscription happens before OnInitializedAsync, so state changes raised during the
    /// initial refresh already trigger a re-render.
    /// </summary>
    protected override void OnInitialized()
    {
        State.StateChanged += OnStateChangedAsync;
    }

    protected override async Task OnInitializedAsync()
    {
        // With no open workspace the page navigates to "/" client-side and returns without
        // touching the state.
        if (!WorkspaceService.HasOpenWorkspace)
        {
            NavigationManager.NavigateTo("/", forceLoad: false);
            return;
        }

        await State.RefreshIfStaleAsync();
    }

    public void Dispose()
    {
        State.StateChanged -= OnStateChangedAsync;
    }

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, since the state's event is
    /// not guaranteed to fire there.
    /// </summary>
    private Task OnStateChangedAsync() => InvokeAsync(StateHasChanged);

    private Task NewPlanAsync() => MessageBus.PublishAsync(new CreatePlan());

    private Task SetRangeAsync(int days) => State.SetRangeAsync(days);

    private Task RetryAsync() => State.RefreshAsync();

    /// <summary>
    /// NextStepRoute.For returning null means the step has no page to open, so a CreateSession
    /// command is published instead of navigating.
    /// </summary>
    private async Task ActAsync(NextStep step)
    {
        var route = NextStepRoute.For(step);
        if (route is null)
        {
            await MessageBus.PublishAsync(new CreateSession());
            return;
        }

        NavigationManager.NavigateTo(route);
    }

    private void OpenSession(Guid sessionId) =>
        NavigationManager.NavigateTo(AgentRoutes.ForSession(sessionId));

    private void OpenPlan(Guid planId) =>
        NavigationManager.NavigateTo(PlanRoutes.For(planId));

    private Task NewTaskAsync() => MessageBus.PublishAsync(new CreateTask());

    private Task ConfigureClaudeAsync() => MessageBus.PublishAsync(OpenSettings.At("Providers"));

    private Task ChangeReviewAsync() => MessageBus.PublishAsync(OpenSettings.At("Models"));

    /// <summary>
    /// The dialog is opened for the one repo the readiness list passes back.
    /// </summary>
    private Task SetUpChecksAsync(WorkspaceProject repo) => RepoChecksDialog.ShowAsync(DialogService, repo);

    /// <summary>
    /// Uses SessionDuration.Format when a median exists, otherwise "-".
    /// </summary>
    private static string MedianText(PulseTiles tiles) =>
        tiles.MedianTaskTime is { } span
            ? SessionDuration.Format(span)
            : "-";

    /// <summary>
    /// The fraction is scaled to a whole percent with Math.Round, which rounds halves to even. For
    /// example, 0.666 becomes "67%" and 0.125 becomes "12%".
    /// </summary>
    private static string PassText(PulseTiles tiles) =>
        tiles.FirstTimePassShare is { } share
            ? $"{Math.Round(share * 100)}%"
            : "-";

    /// <summary>
    /// Singular and plural forms are picked per count, and a zero count drops that part of the
    /// text. Runs are checked first, so 3 sessions and 0 runs give "across 3 sessions", 0 sessions
    /// and 2 runs give "across 2 runs", and 1 session with 2 runs gives "across 1 session and 2
    /// runs". When both are zero, the result is "across 0 sessions".
    /// </summary>
    private static string SpendCountText(PulseTiles tiles)
    {
        var sessions = tiles.SpendSessions == 1 ? "1 session" : $"{tiles.SpendSessions} sessions";
        var runs = tiles.SpendRuns == 1 ? "1 run" : $"{tiles.SpendRuns} runs";
        return tiles.SpendRuns == 0 ? $"across {sessions}"
            : tiles.SpendSessions == 0 ? $"across {runs}"
            : $"across {sessions} and {runs}";
    }

    /// <summary>
    /// When a cost per task exists, it is appended after a comma using the same FormatCost as the
    /// Spend tile's value; otherwise only the count text is shown.
    /// </summary>
    private static string SpendText(PulseTiles tiles)
    {
        var count = SpendCountText(tiles);
        return tiles.CostPerTaskUsd is { } cost
            ? $"{count}, {AgentEntryView.FormatCost(cost)} per task"
            : count;
    }
}

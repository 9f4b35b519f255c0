/*
 * Tests the dashboard in two ways. The first two tests build the whole program with
 * LicenseTests.Build, drive the workspace, task, session and plan services, and render the
 * Dashboard component in bUnit over the same services. Each of those tests polls with Until until
 * DashboardState has loaded before it reads the snapshot. The remaining tests call
 * DashboardBuilder.Build directly with the fixed clock Now and an explicit time zone, on inputs
 * assembled by Input and Done. NextStepRoute is tested on its own for the page each kind of next
 * step opens.
 */
using Bunit;
using Cerberus.Components.Dashboard;
using Cerberus.Core.Agents;
using Cerberus.Core.Dashboard;
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Framework.Infrastructure.Settings;
using Xunit;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Tests;

/// <summary>The dashboard on the program's own registrations, and DashboardBuilder's rules.</summary>
public class DashboardTests
{
    /// <summary>
    /// The fixed UTC clock every DashboardBuilder.Build call uses, so day ranges and the ages of
    /// completions never depend on when the tests run.
    /// </summary>
    private static readonly DateTime Now = new(2026, 3, 10, 12, 0, 0, DateTimeKind.Utc);

    [Fact]
    public async Task DashboardShowsTheWorkspacesFiguresRoutesItsStepsAndRefreshesOnChanges()
    {
        TestHost.LoginClaude();
        await using var app = LicenseTests.Build();
        var sp = app.Services;
        // This is changed on the instance the settings provider holds, before any session starts;
        // the session below must then run to Completed without further input.
        sp.GetRequiredService<ISettingsProvider>().GetSettings<AgentSettings>()!.DefaultPermissionMode = "Auto";
        var workspaces = sp.GetRequiredService<IWorkspaceService>();
        var tasks = sp.GetRequiredService<ITaskService>();
        var sessions = sp.GetRequiredService<ISessionManager>();
        var ws = await workspaces.CreateWorkspaceAsync("Dash");
        await workspaces.OpenWorkspaceAsync(ws.Id);
        // The ids are kept in the order the repos were added, so repos[0] is dash-a and repos[1]
        // is dash-b.
        var repos = (await workspaces.AddProjectsAsync(ws.Id, [TestHost.NewRepo("dash-a"), TestHost.NewRepo("dash-b")])).Value!.Results.Select(r => r.Repo!.Id).ToList();
        var plan = await sp.GetRequiredService<IPlanService>().CreatePlanAsync(new CreatePlanRequest("Search page"));
        var t1 = await tasks.CreateTaskAsync(new CreateTaskRequest("Add greeting", "Write a greeting.", repos[0]));
        var t2 = await tasks.CreateTaskAsync(new CreateTaskRequest("Add farewell", "Write a farewell.", repos[0]));
        // Repo b gets one pending task and one blocked task, and neither joins the session; these
        // are the open tasks the OpenTasks assertion counts.
        await tasks.CreateTaskAsync(new CreateTaskRequest("Add notes", "Write notes.", repos[1]));
        var blocked = await tasks.CreateTaskAsync(new CreateTaskRequest("Add licence", "Write a licence.", repos[1]));
        await tasks.ChangeStatusAsync(blocked.Id, TaskStatus.Blocked);
        var first = await sessions.CreateSessionAsync("First");
        await sessions.AddTasksToSessionAsync(first.Id, [t1.Id, t2.Id]);
        await sessions.StartSessionAsync(first.Id);
        // Both session tasks must land before the page renders, or the completed figures below
        // would still be zero.
        await Until(() => sessions.GetSession(first.Id)!.Status == SessionStatus.Completed);

        // Loose mode answers JavaScript calls the components make with defaults instead of failing
        // the render.
        using var ui = new BunitContext { JSInterop = { Mode = JSRuntimeMode.Loose } };
        // Services that bUnit lacks come from the program's own provider, so the page and this
        // test read the same DashboardState.
        ui.Services.AddFallbackServiceProvider(sp);
        var page = ui.Render<Dashboard>();
        var state = sp.GetRequiredService<DashboardState>();
        // The snapshot is filled asynchronously after the page renders, so reading it earlier
        // would see an empty one.
        await Until(() => state.HasLoaded);
        var snapshot = state.Snapshot;
        // The two tasks that landed count once in the Completed tile, and the per-day counts add
        // up to the same 2.
        Assert.Equal((DashboardView.Pulse, 2, 2), (snapshot.View, snapshot.Tiles.Completed, snapshot.CompletedPerDay.Sum(d => d.Count)));
        Assert.Equal(new OpenTasks(0, 0, 1, 1, 0), snapshot.OpenTasks);
        // The plan was created without tasks and is still a draft, so it comes last, after the
        // blocked task, the session ready to land and the ready tasks.
        Assert.Equal([NextStepKind.BlockedTask, NextStepKind.ReadyToLand, NextStepKind.ReadyTasks, NextStepKind.DraftPlan], snapshot.NextSteps.Select(s => s.Kind));
        Assert.Equal(("First", 2, 2), (snapshot.SpendBySession[0].Name, snapshot.SpendBySession[0].TasksLanded, snapshot.SpendBySession[0].TasksTotal));
        page.WaitForAssertion(() => Assert.Contains("First is ready to land", page.Markup));

        // A new task reaches the open page.
        await tasks.CreateTaskAsync(new CreateTaskRequest("Add docs", "Write docs.", repos[1]));
        // There are two pending tasks now: Add notes and the new Add docs. The page must show this
        // without being rendered again by the test.
        page.WaitForAssertion(() => Assert.Contains("2 pending tasks are ready", page.Markup));

        // The page re-renders from other threads; found and clicked on the renderer's own, a button keeps its handler.
        await page.InvokeAsync(() => page.FindAll(".dashboard-range button").First(b => b.TextContent.Contains("7 days")).Click());
        // With a 7-day range, CompletedPerDay holds one entry per day, so it has 7 entries.
        await Until(() => state.Snapshot.CompletedPerDay.Count == 7);

        var navigation = ui.Services.GetRequiredService<NavigationManager>();
        // Clicking a next-step button must navigate: Land opens the session's land page, and
        // Resume Planning opens the draft plan.
        await page.InvokeAsync(() => page.FindAll(".dashboard-next-steps button").First(b => b.TextContent.Trim() == "Land").Click());
        Assert.EndsWith($"/sessions/{first.Id}/land", navigation.Uri);
        await page.InvokeAsync(() => page.FindAll(".dashboard-next-steps button").First(b => b.TextContent.Trim() == "Resume Planning").Click());
        Assert.EndsWith($"/plans/{plan.Id}", navigation.Uri);
    }

    [Fact]
    public async Task AnEmptyWorkspaceShowsTheGetStartedStripAndReadiness()
    {
        await using var app = LicenseTests.Build();
        var workspaces = app.Services.GetRequiredService<IWorkspaceService>();
        var ws = await workspaces.CreateWorkspaceAsync("Empty");
        await workspaces.OpenWorkspaceAsync(ws.Id);
        // The workspace has one repo and no tasks, sessions or plans, which should give the
        // GetStarted view.
        await workspaces.AddProjectsAsync(ws.Id, [TestHost.NewRepo("empty")]);

        using var ui = new BunitContext { JSInterop = { Mode = JSRuntimeMode.Loose } };
        ui.Services.AddFallbackServiceProvider(app.Services);
        var page = ui.Render<Dashboard>();
        // The timeout is longer than the default because the first load and the readiness check
        // both run before the strip appears.
        page.WaitForAssertion(() => Assert.Contains("Start a Plan", page.Markup), TimeSpan.FromSeconds(10));
        Assert.Equal(DashboardView.GetStarted, app.Services.GetRequiredService<DashboardState>().Snapshot.View);
        // The repo name has a suffix after the empty- prefix given to NewRepo, so the pattern
        // accepts any word characters there.
        Assert.Matches("empty-\\w+ has no checks", page.Markup);
    }

    [Theory]
    [InlineData(7, 1)]
    [InlineData(14, 2)]
    [InlineData(30, 3)]
    public void TheRangeDecidesWhichCompletionsCount(int rangeDays, int completed)
    {
        // The completions fall 2, 10 and 20 days before Now. A 7-day range counts only the first,
        // 14 days counts two, and 30 days counts all three.
        var tasks = new[] { 2, 10, 20 }.Select(days => Done("Task " + days, Now.AddDays(-days))).ToList();
        var snapshot = Build(tasks.Select(t => t.Task).ToList(), tasks.Select(t => t.Landed).ToList(), rangeDays);

        Assert.Equal((completed, rangeDays, completed), (snapshot.Tiles.Completed, snapshot.CompletedPerDay.Count, snapshot.CompletedPerDay.Sum(d => d.Count)));
        // The last per-day entry is always the day of Now.
        Assert.Equal(DateOnly.FromDateTime(Now), snapshot.CompletedPerDay[^1].Day);
    }

    [Theory]
    [InlineData(0, 0)]
    [InlineData(2, 1)]
    public void ACompletionCountsOnTheLocalDayItLandedOn(int zoneHours, int today)
    {
        // The task lands at 23:30 UTC on the day before Now. At UTC+0 that is still the previous
        // day, so today's count is 0. At UTC+2 it is 01:30 on Now's day, so today's count is 1.
        var (task, landed) = Done("Late", new DateTime(2026, 3, 9, 23, 30, 0, DateTimeKind.Utc));
        var zone = TimeZoneInfo.CreateCustomTimeZone("test", TimeSpan.FromHours(zoneHours), "test", "test");

        var snapshot = DashboardBuilder.Build(Input([task], [landed]), 7, Now, zone);

        Assert.Equal(today, snapshot.CompletedPerDay[^1].Count);
    }

    [Fact]
    public void TheBurndownReplaysJoinsCompletionsAndReopensOfLiveSessionsOnly()
    {
        // The burndown is traced from the session start. At 0 minutes, A and B give 2 remaining.
        // At +5, A lands, leaving 1. At +10, Late joins, making 2. At +20, B lands, leaving 1. At
        // +30, B is reopened, making 2. The total is 3 and the final remaining count is 2.
        var start = Now.AddHours(-1);
        var (a, aDone) = Done("A", start.AddMinutes(5), sequence: 1);
        var (b, bDone) = Done("B", start.AddMinutes(20), sequence: 2);
        // Late was created before the session started, but it only counts from JoinedSessionAt.
        var late = new CerberusTask { Title = "Late", Status = TaskStatus.Pending, CreatedAt = start.AddMinutes(-5), JoinedSessionAt = start.AddMinutes(10) };
        var bReopened = new TaskStatusChange { TaskId = b.Id, From = TaskStatus.Completed, To = TaskStatus.InProgress, At = start.AddMinutes(30), Sequence = 3 };
        // The task's current status must match the last history entry, which is the reopen.
        b.Status = TaskStatus.InProgress;
        var running = new Session { Name = "Running", Status = SessionStatus.Running, StartedAt = start, TaskIds = [a.Id, b.Id, late.Id] };
        // The completed session must not get a burndown, so only the running session's burndown
        // appears.
        var completed = new Session { Name = "Done", Status = SessionStatus.Completed, StartedAt = start, TaskIds = [a.Id] };

        var snapshot = DashboardBuilder.Build(Input([a, b, late], [aDone, bDone, bReopened], [running, completed]), 14, Now, TimeZoneInfo.Utc);

        var burndown = Assert.Single(snapshot.Burndowns);
        Assert.Equal(("Running", 3, 2), (burndown.Name, burndown.Total, burndown.Remaining));
        Assert.Equal([(0, 2), (5, 1), (10, 2), (20, 1), (30, 2)], burndown.Points.Select(p => ((int)(p.At - start).TotalMinutes, p.Remaining)));
    }

    [Fact]
    public void NextStepsPutWhatWaitsOnYouFirstInAFixedOrder()
    {
        var session = new Session { Name = "Done", Status = SessionStatus.Completed, StartedAt = Now.AddHours(-2) };
        var run = new Session { Name = "Run", Kind = SessionKind.Run, Status = SessionStatus.Running, StartedAt = Now.AddHours(-1) };
        AgentSession Waiting(AttentionType type, int minutesAgo, Guid sessionId) => new()
            { Name = type.ToString(), SessionId = sessionId, State = SessionState.Running, NeedsAttention = true, AttentionType = type, AttentionSince = Now.AddMinutes(-minutesAgo) };
        var tasks = new List<CerberusTask>
        {
            new() { Title = "Stuck", Status = TaskStatus.Blocked },
            new() { Title = "Ready", Status = TaskStatus.Pending },
        };
        var plans = new List<CerberusPlan>
        {
            new() { Title = "Draft", Status = PlanStatus.Draft },
            new() { Title = "Final", Status = PlanStatus.Finalized },
        };
        var question = Waiting(AttentionType.NeedsClarification, 5, run.Id);
        // The error agent is listed first but its step comes third, so the order follows the kind
        // of step and not the order of the list or the waiting time.
        var agents = new List<AgentSession>
        {
            Waiting(AttentionType.Error, 1, session.Id), question,
            Waiting(AttentionType.WaitingForConfirmation, 3, session.Id), Waiting(AttentionType.WaitingForConfirmation, 9, session.Id),
        };

        var snapshot = DashboardBuilder.Build(Input(tasks, [], [session, run], agents, plans), 14, Now, TimeZoneInfo.Utc);

        Assert.Equal(
            [NextStepKind.Approval, NextStepKind.Question, NextStepKind.AgentError, NextStepKind.BlockedTask, NextStepKind.ReadyToLand,
             NextStepKind.ReadyTasks, NextStepKind.PlanWithoutTasks, NextStepKind.DraftPlan],
            snapshot.NextSteps.Select(s => s.Kind));
        Assert.Equal(5, snapshot.NeedsYouCount);
        // The two confirmations fold into one Approval step with Count 2, which points at no
        // single agent.
        Assert.Equal((2, (Guid?)null), (snapshot.NextSteps[0].Count, snapshot.NextSteps[0].AgentId));
        // The question comes from an agent of the Run-kind session, so its step points at that
        // agent and is marked InRun.
        Assert.Equal((question.Id, true), (snapshot.NextSteps[1].AgentId, snapshot.NextSteps[1].InRun));
    }

    [Theory]
    [InlineData(NextStepKind.Approval, true, true, false, "/sessions/S/agents/A")]
    [InlineData(NextStepKind.Question, true, true, true, "/runs/S")]
    [InlineData(NextStepKind.Approval, false, false, false, "/agents")]
    [InlineData(NextStepKind.AgentError, false, false, false, "/sessions")]
    [InlineData(NextStepKind.BlockedTask, true, false, true, "/runs/S")]
    [InlineData(NextStepKind.BlockedTask, false, false, false, "/tasks")]
    [InlineData(NextStepKind.ReadyToLand, true, false, false, "/sessions/S/land")]
    [InlineData(NextStepKind.DraftPlan, false, false, false, "/plans/P")]
    [InlineData(NextStepKind.ReadyTasks, false, false, false, null)]
    public void EachNextStepOpensItsPage(NextStepKind kind, bool session, bool agent, bool inRun, string? route)
    {
        // The placeholders S, A and P in each expected route are replaced with these ids. A null
        // route means the step opens no page, as for ReadyTasks.
        Guid s = Guid.NewGuid(), a = Guid.NewGuid(), p = Guid.NewGuid();
        // Only DraftPlan steps carry a plan id.
        var step = new NextStep(kind, 1, "t", "d", session ? s : null, agent ? a : null, kind == NextStepKind.DraftPlan ? p : null, inRun);

        Assert.Equal(route?.Replace("S", s.ToString()).Replace("A", a.ToString()).Replace("P", p.ToString()), NextStepRoute.For(step));
    }

    /// <summary>
    /// Builds a completed task that was created an hour and started 30 minutes before it landed,
    /// with the InProgress to Completed change the dashboard counts as landing. The sequence sets
    /// the order of the history entries.
    /// </summary>
    private static (CerberusTask Task, TaskStatusChange Landed) Done(string title, DateTime at, long sequence = 1)
    {
        var task = new CerberusTask { Title = title, Status = TaskStatus.Completed, CreatedAt = at.AddHours(-1), StartedAt = at.AddMinutes(-30), CompletedAt = at };
        return (task, new TaskStatusChange { TaskId = task.Id, From = TaskStatus.InProgress, To = TaskStatus.Completed, At = at, Sequence = sequence, Actor = TaskActor.Cerberus });
    }

    /// <summary>
    /// Lists that are not passed become empty ones. The remaining arguments are the same for every
    /// test.
    /// </summary>
    private static DashboardInput Input(List<CerberusTask> tasks, List<TaskStatusChange> history, List<Session>? sessions = null,
        List<AgentSession>? agents = null, List<CerberusPlan>? plans = null) =>
        new(tasks, history, sessions ?? [], agents ?? [], plans ?? [], [], [], true, true);

    private static DashboardSnapshot Build(List<CerberusTask> tasks, List<TaskStatusChange> history, int rangeDays) =>
        DashboardBuilder.Build(Input(tasks, history), rangeDays, Now, TimeZoneInfo.Utc);

    /// <summary>
    /// Checks the condition every 100 ms for up to 300 tries, about 30 seconds. The final assert
    /// makes a timeout fail the test instead of letting it carry on with stale state.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 300 && !condition(); i++)
            await Task.Delay(100);
        Assert.True(condition());
    }
}

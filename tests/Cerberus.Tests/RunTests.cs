/*
 * Drives runs end to end through the program's own services: it dispatches instructions to an
 * agent, polls the run until it reaches a status, reads the session branch's commits with git and
 * renders run pages with bunit. Each test opens a Try, a fresh workspace holding one new repo, and
 * disposes it when done. Other tests cover the dispatch inbox, which a terminal command writes
 * requests into and the open program claims or refuses, the installed command-line shim and its
 * refusal to downgrade, and how a run's status is derived from its session and task.
 */
using Bunit;
using Cerberus.Components.Pages;
using Cerberus.Components.Runs;
using Cerberus.Core.Agents;
using Cerberus.Core.Landing;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Runs;
using Cerberus.Core.Runs.CommandLine;
using Cerberus.Core.Runs.Inbox;
using Cerberus.Core.Runs.Inbox.Services;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Hermes.Blazor;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Agents.Conversations;
using Mythetech.Framework.Infrastructure.Settings;
using Xunit;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Tests;

public class RunTests
{
    /// <summary>The program, logged in to the claude stand-in, with a workspace holding one new repo open.</summary>
    private sealed record Try(HermesBlazorApp App, Guid ProjectId, string Repo, Workspace Workspace) : IAsyncDisposable
    {
        public IRunService Runs => App.Services.GetRequiredService<IRunService>();
        public ValueTask DisposeAsync() => App.DisposeAsync();

        /// <summary>
        /// permissionMode defaults to "Auto". A test that needs the agent to stop for an approval
        /// passes "Edit automatically" instead.
        /// </summary>
        public static async Task<Try> OpenAsync(string name, string permissionMode = "Auto")
        {
            TestHost.LoginClaude();
            var (_, app) = ProgramTests.BuildProgram();
            var agents = app.Services.GetRequiredService<ISettingsProvider>().GetSettings<AgentSettings>()!;
            // Other tests may have saved commands that are always allowed; this program asks as a new one would.
            (agents.DefaultPermissionMode, agents.AutoApprovePatterns) = (permissionMode, AgentSettings.DefaultAutoApprovePatterns);
            var repo = TestHost.NewRepo(name);
            var workspaces = app.Services.GetRequiredService<IWorkspaceService>();
            var ws = await workspaces.CreateWorkspaceAsync(name);
            await workspaces.OpenWorkspaceAsync(ws.Id);
            // AddProjectsAsync reports one result per path. The single repo's id comes from the
            // first result and is the ProjectId every RunRequest in these tests targets.
            var projectId = (await workspaces.AddProjectsAsync(ws.Id, [repo])).Value!.Results[0].Repo!.Id;
            // CurrentWorkspace is read after opening, so Workspace is the open one, and the inbox
            // tests put its Id into their requests.
            return new Try(app, projectId, repo, workspaces.CurrentWorkspace!);
        }

        /// <summary>
        /// Polls GetRunAsync every 250 ms for at most 240 rounds, about a minute, and fails with
        /// the last status seen if until never holds. The run is read once before the loop, so a
        /// run that already satisfies until returns without a delay.
        /// </summary>
        public async Task<RunSummary> WaitAsync(Guid runId, Func<RunSummary, bool> until)
        {
            RunSummary run = (await Runs.GetRunAsync(runId))!;
            for (var i = 0; i < 240 && !until(run); i++)
            {
                await Task.Delay(250);
                run = (await Runs.GetRunAsync(runId))!;
            }
            Assert.True(until(run), $"run stayed {run.Status}");
            return run;
        }

        /// <summary>A renderer for the program's pages, over the program's services.</summary>
        public BunitContext Ui()
        {
            var ui = new BunitContext();
            // Loose mode answers the pages' JS calls with defaults, so none of them has to be set
            // up one by one.
            ui.JSInterop.Mode = JSRuntimeMode.Loose;
            ((Microsoft.AspNetCore.Components.Routing.IHostEnvironmentNavigationManager)App.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>())
                .Initialize("http://127.0.0.1/", "http://127.0.0.1/");
            // Unlike ProgramUi, this context copies no descriptors. Services bunit lacks fall
            // through to the running app's provider, so the pages see the same runs the test
            // dispatched, and the navigation manager initialized above.
            ui.Services.AddFallbackServiceProvider(App.Services);
            return ui;
        }

        public Task<RunSummary> WaitAsync(Guid runId, RunStatus status) => WaitAsync(runId, r => r.Status == status);

        /// <summary>The subjects of the commits the run's session branch holds beyond main.</summary>
        public string[] Commits(RunSummary run) =>
            TestHost.Git(Repo, "log", "--format=%s", "main.." + run.Run.RepoFor(ProjectId)!.BranchName).Split('\n');
    }

    [Fact]
    public async Task DispatchedRunReachesReadyToReviewWithTheAgentsCommit()
    {
        await using var t = await Try.OpenAsync("dispatch");

        // The request carries only the project and the instruction, and the assertion below
        // expects the agent's commit subject to be that instruction.
        var run = await t.Runs.DispatchAsync(new RunRequest(t.ProjectId, "Add a hello note"));

        var done = await t.WaitAsync(run.Id, RunStatus.ReadyToReview);
        Assert.Equal(SessionKind.Run, done.Run.Kind);
        Assert.Contains("Add a hello note", t.Commits(done));
        await using var ui = t.Ui();
        // Clicking the Changes tab inside WaitForAssertion retries until the tab buttons have
        // rendered, since the run detail loads asynchronously.
        var console = ui.Render<RunDetail>(p => p.Add(c => c.RunId, run.Id));
        console.WaitForAssertion(() => console.FindAll(".run-detail-tabs button").Single(b => b.TextContent.Contains("Changes")).Click());
        // The expected file name follows the instruction, with "Add a hello note" becoming
        // add-a-hello-note.md.
        console.WaitForAssertion(() => Assert.Contains("add-a-hello-note.md", console.Find(".run-detail-body").TextContent));
    }

    [Fact]
    public async Task DispatchRefusesBlankInstructionsAndForeignReposAndLeavesNothingBehind()
    {
        await using var t = await Try.OpenAsync("refuse");

        // An instruction of only whitespace counts as blank and is refused.
        await Assert.ThrowsAsync<RunRefusedException>(() => t.Runs.DispatchAsync(new RunRequest(t.ProjectId, "  ")));
        // A freshly made Guid matches no project in the open workspace, which gives the refusal
        // message asserted below.
        var foreign = await Assert.ThrowsAsync<RunRefusedException>(() => t.Runs.DispatchAsync(new RunRequest(Guid.NewGuid(), "Do it")));

        Assert.Equal("That repo is not in the open workspace.", foreign.Message);
        // Neither refusal may leave a run behind.
        Assert.Empty(await t.Runs.GetRunsAsync());
    }

    [Fact]
    public async Task CerberusRunFromATerminalIsClaimedByTheOpenProgramAndAnswered()
    {
        await using var t = await Try.OpenAsync("terminal");
        // The watcher is initialized first, so the open program is answering inbox requests before
        // the terminal command writes one.
        await t.App.Services.GetRequiredService<DispatchInboxWatcher>().InitializeAsync();
        var output = new StringWriter();

        // The instruction's words arrive as separate arguments, the way a shell splits them.
        // Path.Combine with a single argument returns it unchanged, so the command runs from
        // inside the repo itself.
        var code = await HeadlessRunHost.RunAsync(["Add", "a", "terminal", "note"], t.App.Services, Path.Combine(t.Repo),
            output, TimeSpan.FromSeconds(30), TimeSpan.FromMilliseconds(50));

        // Exit code 0 means the run was started. On failure, everything the command wrote becomes
        // the assertion message.
        Assert.True(code == 0, output.ToString());
        Assert.Contains("Started run \"Add a terminal note\" in terminal", output.ToString());
        // Exactly one run exists: the one the terminal's request turned into.
        var run = Assert.Single(await t.Runs.GetRunsAsync());
        Assert.Contains("Add a terminal note", t.Commits(await t.WaitAsync(run.Run.Id, RunStatus.ReadyToReview)));
    }

    [Fact]
    public async Task InboxClaimsARequestOnceAndAWithdrawnRequestCannotBeClaimed()
    {
        await using var t = await Try.OpenAsync("claim");
        var inbox = t.App.Services.GetRequiredService<IDispatchInbox>();
        // Each call builds a request with new ids. The workspace id is random, because only
        // claiming and withdrawing are tested here.
        DispatchRequest Request() => new(DispatchRequest.CurrentVersion, Guid.NewGuid(), Guid.NewGuid(), t.Repo, "Do it", "", "", "", false, DateTime.UtcNow);
        var claimed = Request();
        var withdrawn = Request();
        await inbox.WriteRequestAsync(claimed);
        await inbox.WriteRequestAsync(withdrawn);

        // A claim succeeds only once. After that the request can't be withdrawn, and a withdrawn
        // request can't be claimed, so the two outcomes exclude each other.
        Assert.True(inbox.TryClaim(claimed.Id));
        Assert.False(inbox.TryClaim(claimed.Id));
        Assert.False(inbox.TryWithdraw(claimed.Id));
        Assert.True(inbox.TryWithdraw(withdrawn.Id));
        Assert.False(inbox.TryClaim(withdrawn.Id));
    }

    [Fact]
    public async Task ScanExpiresOldRequestsRefusesReposTheOpenWorkspaceLacksAndLeavesOtherWorkspacesAlone()
    {
        await using var t = await Try.OpenAsync("scan");
        var inbox = t.App.Services.GetRequiredService<IDispatchInbox>();
        var other = TestHost.NewRepo("elsewhere");
        // Dated eleven minutes back, so the scan treats it as expired.
        var expired = new DispatchRequest(DispatchRequest.CurrentVersion, Guid.NewGuid(), t.Workspace.Id, t.Repo, "Old", "", "", "", false, DateTime.UtcNow.AddMinutes(-11));
        // The open workspace's id, but a repo that workspace never added.
        var foreignRepo = new DispatchRequest(DispatchRequest.CurrentVersion, Guid.NewGuid(), t.Workspace.Id, other, "Do it", "", "", "", false, DateTime.UtcNow);
        // Carries a random workspace id, as a request meant for some other workspace would, so
        // this scan must leave it pending.
        var otherWorkspace = new DispatchRequest(DispatchRequest.CurrentVersion, Guid.NewGuid(), Guid.NewGuid(), t.Repo, "Do it", "", "", "", false, DateTime.UtcNow);
        foreach (var request in new[] { expired, foreignRepo, otherWorkspace })
            await inbox.WriteRequestAsync(request);

        // A single scan pass, called directly instead of waiting for the watcher.
        await t.App.Services.GetRequiredService<DispatchInboxWatcher>().ScanAsync();

        var pending = (await inbox.PendingAsync()).Select(r => r.Id).ToList();
        Assert.DoesNotContain(expired.Id, pending);
        Assert.Contains(otherWorkspace.Id, pending);
        // An expired request is dropped with no result written; only the refused request gets an
        // answer.
        Assert.Null(await inbox.ReadResultAsync(expired.Id));
        var refused = await inbox.ReadResultAsync(foreignRepo.Id);
        Assert.Equal(new DispatchResult(false, null, null, null, "That repo is not in the open workspace."), refused);
        // None of the three requests became a run.
        Assert.Empty(await t.Runs.GetRunsAsync());
    }

    [Fact]
    public async Task CerberusRunRefusesAFolderNoWorkspaceHasAndWithdrawsWhenNobodyAnswers()
    {
        await using var t = await Try.OpenAsync("unanswered");
        var inbox = t.App.Services.GetRequiredService<IDispatchInbox>();
        var output = new StringWriter();

        // Run from a folder that no workspace holds. Both waits are zero, since the refusal comes
        // before any request is written.
        var unknown = await HeadlessRunHost.RunAsync(["Do it"], t.App.Services, TestHost.NewRepo("unknown"), output, TimeSpan.Zero, TimeSpan.Zero);
        // Here --repo names the workspace's repo while the current folder is the home directory.
        // The watcher is never initialized in this test, so nothing claims the request and the 200
        // ms wait runs out.
        var unanswered = await HeadlessRunHost.RunAsync(["--repo", t.Repo, "Do it"], t.App.Services, TestHost.Home, output,
            TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(50));

        Assert.Equal((1, 1), (unknown, unanswered));
        Assert.Contains("No Cerberus workspace has", output.ToString());
        Assert.Contains("Cerberus did not answer", output.ToString());
        // After giving up, the command withdraws its request, so nothing is left pending for this
        // workspace.
        Assert.DoesNotContain(await inbox.PendingAsync(), r => r.WorkspaceId == t.Workspace.Id);
    }

    [Fact]
    public async Task InstallWritesAShimThatRunsThisProgram()
    {
        var (_, app) = ProgramTests.BuildProgram();
        await using var _ = app;
        var installer = app.Services.GetRequiredService<ICommandLineToolInstaller>();

        // The shim goes under the test home's .local/bin, and its path is returned.
        var path = await installer.InstallAsync();

        Assert.Equal(Path.Combine(TestHost.Home, ".local", "bin", "cerberus"), path);
        // The shim must be executable by its owner.
        Assert.True(File.GetUnixFileMode(path).HasFlag(UnixFileMode.UserExecute));
        var script = await File.ReadAllTextAsync(path);
        Assert.StartsWith("#!/bin/sh\n", script);
        // The shim execs the current executable by its quoted path and passes every argument
        // through with "$@".
        Assert.Contains($"exec '{ExecutablePath.Current()}'", script);
        Assert.EndsWith(" \"$@\"\n", script);
    }

    [Theory]
    [InlineData("999.0.0.0", true)]
    [InlineData("0.0.0.1", false)]
    public async Task InstallLeavesACommandOfANewerCerberusAlone(string installed, bool refused)
    {
        var (_, app) = ProgramTests.BuildProgram();
        await using var _ = app;
        var target = Path.Combine(TestHost.Home, ".local", "bin", "cerberus");
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var old = $"#!/bin/sh\n# cerberus-version: {installed}\nexec newer \"$@\"\n";
        await File.WriteAllTextAsync(target, old);
        CommandLineToolUpdater.DisableDowngradeOnThisProcess();

        // The install task is started before the branch, so with a refusal the exception surfaces
        // when ThrowsAsync awaits it.
        var install = app.Services.GetRequiredService<ICommandLineToolInstaller>().InstallAsync();

        if (refused) await Assert.ThrowsAsync<CommandLineToolRefusedException>(() => install);
        else await install;
        // The file is unchanged exactly when the install was refused.
        Assert.Equal(refused, await File.ReadAllTextAsync(target) == old);
    }

    [Fact]
    public async Task RunsListGroupsByRepoAndShowsFinishedRunsOnlyWithShowAll()
    {
        await using var t = await Try.OpenAsync("listed");
        var promoted = await t.Runs.DispatchAsync(new RunRequest(t.ProjectId, "Write the old note"));
        await t.WaitAsync(promoted.Id, RunStatus.ReadyToReview);
        // Promoting the first run once it is ready makes it a finished run, which the default list
        // hides.
        await t.Runs.PromoteAsync(promoted.Id);
        // The second run is still active while the pages render, and it is awaited at the end so
        // its work finishes before the app is disposed.
        var active = await t.Runs.DispatchAsync(new RunRequest(t.ProjectId, "Write the new note"));
        await using var ui = t.Ui();

        // The full page and the side panel both render from the same runs.
        var page = ui.Render<RunsPage>();
        var panel = ui.Render<RunsPanel>();

        page.WaitForAssertion(() => Assert.Contains("Write the new note", page.Markup));
        var repoName = Path.GetFileName(t.Repo);
        // Runs are grouped under the repo's folder name.
        Assert.Equal(repoName, page.Find(".run-group-title").TextContent.Trim());
        Assert.DoesNotContain("Write the old note", page.Markup);
        Assert.Contains(repoName, panel.Find(".runs-panel-group").TextContent);
        Assert.Contains("Write the new note", panel.Markup);
        Assert.DoesNotContain("Write the old note", panel.Markup);
        // The Show all filter is clicked inside the retry because the list may still be loading.
        // Once it is applied, both runs appear as rows.
        page.WaitForAssertion(() =>
        {
            page.Find(".run-filter-all").Click();
            Assert.Equal(2, page.FindAll(".run-row").Count);
        });
        await t.WaitAsync(active.Id, RunStatus.ReadyToReview);
    }

    [Fact]
    public async Task FollowUpReopensTheRunWithTheSameAgentOnItsBranchAndPromoteMakesAPlanSeed()
    {
        await using var t = await Try.OpenAsync("reopen");
        var run = await t.Runs.DispatchAsync(new RunRequest(t.ProjectId, "Add a reopen note"));
        var first = await t.WaitAsync(run.Id, RunStatus.ReadyToReview);

        // The follow-up reopens the same run instead of dispatching a new one.
        await t.Runs.ReopenAsync(run.Id, "Also say when it was written");
        // Status alone would match at once, since the run was already ReadyToReview, so the wait
        // also needs the task's CompletedAt to be later than the first time.
        var again = await t.WaitAsync(run.Id, r => r.Status == RunStatus.ReadyToReview && r.Task!.CompletedAt > first.Task!.CompletedAt);
        var seed = await t.Runs.PromoteAsync(run.Id);

        Assert.Equal(first.Agent!.Id, again.Agent!.Id);
        // git log lists the newest first, so the follow-up's commit comes before the first one on
        // the same branch.
        Assert.Equal(["Also say when it was written", "Add a reopen note"], t.Commits(again));
        Assert.Contains("Add a reopen note", seed.Prompt);
        var promoted = (await t.Runs.GetRunAsync(run.Id))!;
        // Promoting sets the run to Promoted and leaves its task Completed.
        Assert.Equal((RunStatus.Promoted, TaskStatus.Completed), (promoted.Status, promoted.Task!.Status));
    }

    [Fact]
    public async Task DoItAnywayReopensARunThatNeedsPlanning()
    {
        // The agent asks before it commits, so it is still at work when it reports that the run needs planning.
        await using var t = await Try.OpenAsync("anyway", "Edit automatically");
        var run = await t.Runs.DispatchAsync(new RunRequest(t.ProjectId, "Rework the layout"));
        var asking = await t.WaitAsync(run.Id, RunStatus.NeedsYou);
        var runtime = t.App.Services.GetRequiredService<IAgentRuntime>();

        // Reporting planning while the agent is still at work returns null. The run is expected at
        // NeedsPlanning only after the pending approval below is denied.
        Assert.Null(await t.App.Services.GetRequiredService<ISessionOrchestrator>().NeedsPlanningAsync(asking.Task!.Id, "Too big", "Touches every folder."));
        async Task AnswerAsync(Guid agentId, bool allow)
        {
            PendingApproval? pending = null;
            // Polls the agent's snapshot every 100 ms for up to 100 rounds, about ten seconds,
            // until an approval is pending. It then answers that request by its id.
            for (var i = 0; i < 100 && (pending = (await runtime.GetSnapshotAsync(agentId)).PendingApproval) is null; i++)
                await Task.Delay(100);
            await runtime.RespondToApprovalAsync(agentId, pending!.RequestId, new ApprovalDecision(allow));
        }
        await AnswerAsync(asking.Agent!.Id, false);
        // The wait also requires RunState.CanReopen to hold, since ReopenAsync follows and the
        // page offers Do It Anyway.
        var planning = await t.WaitAsync(run.Id, r => r.Status == RunStatus.NeedsPlanning && RunState.CanReopen(r.Status, r.Landing!, r.Agent!));
        Assert.Equal("Touches every folder.", planning.Task!.PlanningFindings);
        await using (var ui = t.Ui())
        {
            var console = ui.Render<RunDetail>(p => p.Add(c => c.RunId, run.Id));
            console.WaitForAssertion(() => Assert.Contains("Do It Anyway", console.Find(".run-detail-findings").TextContent));
        }
        // Reopening with a go-ahead instruction sends the run back to the same agent.
        await t.Runs.ReopenAsync(run.Id, "Go ahead with the instruction as it is.");
        // The same agent carries on and asks again before it commits what it wrote.
        var again = await t.WaitAsync(run.Id, RunStatus.NeedsYou);
        Assert.Equal(asking.Agent.Id, again.Agent!.Id);
        // This time the commit is allowed, so the go-ahead ends up as a commit on the branch.
        await AnswerAsync(again.Agent.Id, true);

        Assert.Contains("Go ahead with the instruction as it is.", t.Commits(await t.WaitAsync(run.Id, RunStatus.ReadyToReview)));
    }

    [Fact]
    public async Task ARunMergedLocallyIsNotReopened()
    {
        await using var t = await Try.OpenAsync("merged");
        var run = await t.Runs.DispatchAsync(new RunRequest(t.ProjectId, "Add a merged note"));
        await t.WaitAsync(run.Id, RunStatus.ReadyToReview);
        var landing = t.App.Services.GetRequiredService<ILandingService>();

        // MergeLocally lands the run's branch into main, which makes the run Landed.
        var landed = await landing.LandAsync(run.Id, t.ProjectId, LandingMethod.MergeLocally);
        // A landed run refuses a follow-up with the message asserted below.
        var refused = await Assert.ThrowsAsync<RunRefusedException>(() => t.Runs.ReopenAsync(run.Id, "More"));

        Assert.True(landed.Succeeded, landed.Error);
        Assert.Equal(RunStatus.Landed, (await t.Runs.GetRunAsync(run.Id))!.Status);
        Assert.Equal("This run was merged into main. Start a new run to change it.", refused.Message);
    }

    [Theory]
    [InlineData(TaskStatus.Pending, null, true, RunStatus.Starting)]
    [InlineData(TaskStatus.Pending, null, false, RunStatus.WaitingForSlot)]
    [InlineData(TaskStatus.InProgress, null, true, RunStatus.Working)]
    [InlineData(TaskStatus.InReview, null, true, RunStatus.Checking)]
    [InlineData(TaskStatus.Blocked, null, true, RunStatus.Blocked)]
    [InlineData(TaskStatus.Blocked, "Touches every folder.", true, RunStatus.NeedsPlanning)]
    [InlineData(TaskStatus.Completed, null, true, RunStatus.ReadyToReview)]
    public void ARunsStatusIsReadOffItsTask(TaskStatus task, string? findings, bool slotFree, RunStatus expected)
    {
        // The session is Running, so the run's status comes from the task. slotFree matters only
        // for a pending task: a free slot gives Starting and none gives WaitingForSlot. A blocked
        // task with planning findings reads NeedsPlanning; without them it reads Blocked.
        var run = new Session { Kind = SessionKind.Run, Status = SessionStatus.Running };

        Assert.Equal(expected, RunState.Of(run, new CerberusTask { Status = task, PlanningFindings = findings }, null, slotFree));
    }
}

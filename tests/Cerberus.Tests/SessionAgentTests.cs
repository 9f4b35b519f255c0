/*
 * Exercises sessions, which group tasks across one or more repos, and the agents those sessions
 * start, using the program's own services and real git. The Try class opens a workspace of new
 * repos in a chosen permission mode, creates tasks and sessions, polls until a condition holds and
 * reads branch logs. RestartAsync disposes the app and builds a new one on the same workspace to
 * test recovery. Heard subscribes to the message bus and records events for assertions. All tests
 * share one collection, so they run one after another instead of in parallel with each other.
 */
using Cerberus.Core.Agents;
using Cerberus.Core.Notifications.Events;
using Cerberus.Core.Notifications.Services;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Orchestration.Tools;
using Cerberus.Core.Persistence;
using Cerberus.Core.Sessions;
using Cerberus.Core.Settings;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Hermes.Blazor;
using Hermes.Contracts.Notifications;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Agents.Approvals;
using Mythetech.Agents.Conversations;
using Mythetech.Framework.Infrastructure.Mcp;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Xunit;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Tests;

/// <summary>Sessions and their agents, run through the program's registrations, real git and the claude stand-in.</summary>
[Collection(nameof(SessionAgentTests))]
public class SessionAgentTests
{
    /// <summary>The program, logged in to the claude stand-in, with a workspace of new repos open.</summary>
    private sealed class Try : IAsyncDisposable
    {
        public required HermesBlazorApp App { get; init; }
        public required Guid WorkspaceId { get; init; }
        /// <summary>
        /// Each repo's project id and path on disk, in the order the repos were created. Tests pick
        /// a repo by its index here.
        /// </summary>
        public required List<(Guid Id, string Path)> Repos { get; init; }

        /// <summary>
        /// Resolves on each access, so after RestartAsync the returned Try's properties reach the
        /// new app's services, not the disposed one's.
        /// </summary>
        public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();
        public ISessionManager Sessions => Get<ISessionManager>();
        public ITaskService Tasks => Get<ITaskService>();
        public IAgentRuntime Runtime => Get<IAgentRuntime>();
        public ValueTask DisposeAsync() => App.DisposeAsync();

        /// <summary>Agents start in the given permission mode ("Auto" runs everything, "Ask for edits" asks first).</summary>
        public static async Task<Try> OpenAsync(string name, string mode, int repos = 1)
        {
            TestHost.LoginClaude();
            var app = Program(mode);
            var workspaces = app.Services.GetRequiredService<IWorkspaceService>();
            var ws = await workspaces.CreateWorkspaceAsync(name);
            await workspaces.OpenWorkspaceAsync(ws.Id);
            // Repo names are the workspace name followed by an index, for example loop0 and loop1
            // when two are asked for.
            var paths = Enumerable.Range(0, repos).Select(i => TestHost.NewRepo(name + i)).ToList();
            var added = (await workspaces.AddProjectsAsync(ws.Id, paths)).Value!.Results;
            // The results are taken in order, so Repos[0] is the first path created.
            return new Try { App = app, WorkspaceId = ws.Id, Repos = added.Select(r => (r.Repo!.Id, r.Path)).ToList() };
        }

        /// <summary>The program started again on the same workspace, loading sessions and agents as the layout does.</summary>
        public async Task<Try> RestartAsync()
        {
            // The mode is read from the running app before disposal, so the restarted program
            // starts its agents the same way.
            var mode = Get<ISettingsProvider>().GetSettings<AgentSettings>()!.DefaultPermissionMode;
            // The old app goes first, as in a real restart, so only the new one holds the
            // workspace and its agents.
            await App.DisposeAsync();
            var app = Program(mode);
            // The workspace is opened before sessions and agent sessions are loaded.
            await app.Services.GetRequiredService<IWorkspaceService>().OpenWorkspaceAsync(WorkspaceId);
            await app.Services.GetRequiredService<ISessionManager>().LoadSessionsAsync();
            await app.Services.GetRequiredService<ISessionService>().LoadAgentSessionsAsync();
            // Repos carry over unchanged; the restarted program is expected to know the same
            // project ids.
            return new Try { App = app, WorkspaceId = WorkspaceId, Repos = Repos };
        }

        private static HermesBlazorApp Program(string mode)
        {
            var (_, app) = ProgramTests.BuildProgram();
            // The settings are changed in memory on the built app. Auto-approve patterns go back
            // to the defaults so that ones other tests saved don't let an agent skip approvals.
            var agents = app.Services.GetRequiredService<ISettingsProvider>().GetSettings<AgentSettings>()!;
            agents.DefaultPermissionMode = mode;
            agents.AutoApprovePatterns = AgentSettings.DefaultAutoApprovePatterns;
            return app;
        }

        /// <summary>
        /// The task is created against the repo at that index in Repos; the first repo unless
        /// another index is given.
        /// </summary>
        public Task<CerberusTask> TaskAsync(string title, int repo = 0, string body = "Write it down.")
            => Tasks.CreateTaskAsync(new CreateTaskRequest(title, body, Repos[repo].Id));

        /// <summary>
        /// Creates the session, adds the tasks, then starts it, in the order the session manager
        /// expects.
        /// </summary>
        public async Task<Session> StartAsync(string name, params CerberusTask[] tasks)
        {
            var session = await Sessions.CreateSessionAsync(name);
            await Sessions.AddTasksToSessionAsync(session.Id, tasks.Select(t => t.Id));
            await Sessions.StartSessionAsync(session.Id);
            return session;
        }

        /// <summary>
        /// Polls every 100 ms for up to 200 rounds, about 20 seconds. On timeout the failure
        /// message lists every task with its status and the reasons in its history, to show where
        /// things stalled.
        /// </summary>
        public async Task<T> WaitAsync<T>(Func<Task<T>> read, Func<T, bool> until, string what)
        {
            var value = await read();
            for (var i = 0; i < 200 && !until(value); i++)
            {
                await Task.Delay(100);
                value = await read();
            }
            Assert.True(until(value), "Timed out waiting for " + what + ": " + string.Join("; ", (await Tasks.LoadTasksAsync()).Select(x => x.Title + " " + x.Status + " [" + string.Join(",", Tasks.GetHistoryAsync(x.Id).Result.Select(h => h.Reason)) + "]")));
            return value;
        }

        public Task<CerberusTask> WaitTaskAsync(Guid taskId, Func<CerberusTask, bool> until, string what)
            => WaitAsync(async () => (await Tasks.GetTaskAsync(taskId))!, until, what);

        /// <summary>The approval the task's agent is waiting on.</summary>
        public async Task<(Guid AgentId, PendingApproval Approval)> ApprovalAsync(Guid taskId)
        {
            // Waits for an assigned agent that the runtime still counts as active, so the id of an
            // agent that has already stopped isn't taken.
            var task = await WaitTaskAsync(taskId, t => t.AssignedAgentId is { } a && Runtime.IsActive(a), "an agent on the task");
            var agentId = task.AssignedAgentId!.Value;
            // The snapshot is polled until the agent has an approval waiting.
            var snapshot = await WaitAsync(() => Runtime.GetSnapshotAsync(agentId), s => s.PendingApproval is not null, "an approval");
            return (agentId, snapshot.PendingApproval!);
        }

        /// <summary>
        /// Subjects of the branch's commits in the repo at that index, newest first.
        /// </summary>
        public string Log(int repo, string branch) => TestHost.Git(Repos[repo].Path, "log", "--format=%s", branch);
    }

    /// <summary>
    /// Records every message of type T the bus delivers. Consume adds under a lock on the list, and
    /// the test that reads it while agents run takes the same lock.
    /// </summary>
    private sealed class Heard<T> : IConsumer<T> where T : class
    {
        public List<T> Messages { get; } = [];
        public Task Consume(T message) { lock (Messages) Messages.Add(message); return Task.CompletedTask; }
    }

    /// <summary>
    /// Joins the text of every transcript entry into one string, so tests can search it with
    /// Contains.
    /// </summary>
    private static async Task<string> TranscriptAsync(Try t, Guid agentId)
        => string.Join("\n", (await t.Runtime.GetSnapshotAsync(agentId)).Entries.Select(e => e.Text));

    [Fact]
    public async Task NewSessionIsListedAndKeptAsCreated()
    {
        await using var t = await Try.OpenAsync("create", "Auto");
        var changed = new Heard<Cerberus.Core.Sessions.Events.SessionsChangedEvent>();
        t.Get<IMessageBus>().Subscribe(changed);

        var session = await t.Sessions.CreateSessionAsync("Sprint");
        // Reloading makes the listing come from what was stored, not only from the copy already
        // held in memory.
        await t.Sessions.LoadSessionsAsync();

        var listed = Assert.Single(t.Sessions.GetSessions(), s => s.Id == session.Id);
        Assert.Equal(("Sprint", SessionStatus.Created, SessionKind.Session), (listed.Name, listed.Status, listed.Kind));
        Assert.NotEmpty(changed.Messages);
        // A name of only whitespace is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => t.Sessions.CreateSessionAsync(" "));
    }

    [Fact]
    public async Task StartedSessionLandsEveryTaskOnItsSessionBranchesAndCompletes()
    {
        await using var t = await Try.OpenAsync("loop", "Auto", repos: 2);
        var greeting = await t.TaskAsync("Add greeting");
        var farewell = await t.TaskAsync("Add farewell");
        var notes = await t.TaskAsync("Add notes", repo: 1);
        // Add farewell depends on Add greeting, so it may start only after greeting has landed.
        await t.Tasks.SetDependenciesAsync(farewell.Id, [greeting.Id]);

        var session = await t.StartAsync("Loop", greeting, farewell, notes);
        // Each poll reads the session from the manager's in-memory list.
        var done = await t.WaitAsync(() => Task.FromResult(t.Sessions.GetSession(session.Id)!), s => s.Status == SessionStatus.Completed, "the session to complete");

        // Newest first: farewell on top of greeting on top of the repo's initial commit, all on
        // repo 0's session branch. Repo 1's branch holds only notes.
        Assert.Equal(["Add farewell", "Add greeting", "initial"], t.Log(0, done.Repos[0].BranchName!).Split('\n'));
        Assert.Equal(["Add notes", "initial"], t.Log(1, done.Repos[1].BranchName!).Split('\n'));
        foreach (var task in new[] { greeting, farewell, notes })
        {
            var landed = (await t.Tasks.GetTaskAsync(task.Id))!;
            Assert.Equal((TaskStatus.Completed, ReviewVerdict.Approved), (landed.Status, landed.Review!.Verdict));
        }
        // The dependent task was only picked up once the one it waits on had landed.
        var greetingLanded = (await t.Tasks.GetHistoryAsync(greeting.Id)).Single(h => h.To == TaskStatus.Completed).Sequence;
        var farewellPicked = (await t.Tasks.GetHistoryAsync(farewell.Id)).First(h => h.To == TaskStatus.InProgress).Sequence;
        Assert.True(farewellPicked > greetingLanded);
        // Landed agents are let go.
        Assert.All(t.Get<ISessionService>().GetSessions().Where(a => a.SessionId == session.Id), a => Assert.False(t.Runtime.IsActive(a.Id)));
    }

    [Fact]
    public async Task AgentsPerSessionLimitsHowManyTasksRunAtOnce()
    {
        // In "Ask for edits" mode the first agent stops at an approval and keeps its slot while
        // the test looks at the second task.
        await using var t = await Try.OpenAsync("slots", "Ask for edits");
        // One agent per session, set in memory before the session starts.
        t.Get<ISettingsProvider>().GetSettings<GeneralSettings>()!.MaxAgentsPerSession = 1;
        var first = await t.TaskAsync("Add one");
        var second = await t.TaskAsync("Add two");

        await t.StartAsync("Slots", first, second);
        await t.ApprovalAsync(first.Id);

        // The second task got no agent and is still pending, because the only slot is taken.
        Assert.Null((await t.Tasks.GetTaskAsync(second.Id))!.AssignedAgentId);
        Assert.Equal(TaskStatus.Pending, (await t.Tasks.GetTaskAsync(second.Id))!.Status);
    }

    [Fact]
    public async Task ToolCallsThatCannotApplyAreRefusedWithTheirCodes()
    {
        await using var t = await Try.OpenAsync("refusals", "Ask for edits");
        // With one slot, the second task stays Pending, which gives the not_in_progress case
        // below.
        t.Get<ISettingsProvider>().GetSettings<GeneralSettings>()!.MaxAgentsPerSession = 1;
        var working = await t.TaskAsync("Add one");
        var waiting = await t.TaskAsync("Add two");
        await t.StartAsync("Refusals", working, waiting);
        await t.ApprovalAsync(working.Id);
        var bus = t.Get<IMessageBus>();

        // The tool calls go over the message bus as an agent's would, and only the error code of
        // each result is compared.
        async Task<string?> Finish(Guid id) => (await bus.SendAsync<FinishTask, ToolResult<FinishTaskReceipt>>(new FinishTask(id, "Done"))).ErrorCode;
        async Task<string?> Planning(Guid id) => (await bus.SendAsync<NeedsPlanning, ToolResult<NeedsPlanningReceipt>>(new NeedsPlanning(id, "Too big", "Everything."))).ErrorCode;

        Assert.Equal("task_not_found", await Finish(Guid.NewGuid()));
        Assert.Equal("not_in_progress", await Finish(waiting.Id));
        Assert.Equal("task_not_found", await Planning(Guid.NewGuid()));
        // Only a run may ask for planning; a session's task is not one.
        Assert.Equal("not_a_run", await Planning(working.Id));
        // None of the refused calls changed the working task.
        Assert.Equal(TaskStatus.InProgress, (await t.Tasks.GetTaskAsync(working.Id))!.Status);
    }

    [Theory]
    [InlineData("conflict", "It conflicted with the session branch, after 2 rounds")]
    [InlineData("check", "The Notes exist check failed, after 2 rounds")]
    public async Task WorkThatCannotLandIsSentBackThenBlockedAfterTwoRounds(string fault, string reason)
    {
        await using var t = await Try.OpenAsync("rounds-" + fault, "Auto");
        CerberusTask failing;
        if (fault == "conflict")
        {
            // Both write add-notes.md with their own text; whichever lands second conflicts.
            var first = await t.TaskAsync("Add notes", body: "One way.");
            var second = await t.TaskAsync("Add notes", body: "Another way.");
            await t.StartAsync("Rounds", first, second);
            // The two tasks settle in some order; exactly one lands and the other ends Blocked.
            var settled = await t.WaitAsync(async () => await t.Tasks.LoadTasksAsync(),
                all => all.Count(x => x.Status is TaskStatus.Completed or TaskStatus.Blocked) == 2, "both tasks to settle");
            failing = settled.Single(x => x.Status == TaskStatus.Blocked);
        }
        else
        {
            // The check looks for a file named NOTES, which the agent's notes file is not, so it
            // fails every round.
            await t.Get<ICheckService>().AddCheckAsync(t.Repos[0].Id, "Notes exist", "test -f NOTES");
            failing = await t.TaskAsync("Add notes");
            await t.StartAsync("Rounds", failing);
            failing = await t.WaitTaskAsync(failing.Id, x => x.Status == TaskStatus.Blocked, "the task to be blocked");
        }

        var history = await t.Tasks.GetHistoryAsync(failing.Id);
        // Exactly one send-back comes before the block: two rounds means a single retry.
        Assert.Single(history, h => h.Reason?.StartsWith("Sent back: ") == true);
        // The last history entry holds the final reason, which names the cause and the round
        // count.
        Assert.Equal(reason, history[^1].Reason);
        Assert.Equal(2, failing.VerifyRounds);
    }

    [Fact]
    public async Task PauseStopsTheAgentsAndKeepsTheWorktreesAndResumeStartsAgain()
    {
        await using var t = await Try.OpenAsync("pause", "Ask for edits");
        var task = await t.TaskAsync("Add notes");
        var session = await t.StartAsync("Pause", task);
        var (agentId, _) = await t.ApprovalAsync(task.Id);
        // The worktree is looked up while the agent works, so its path can still be checked after
        // pausing.
        var worktree = (await t.Get<IWorktreeService>().GetWorktreeAsync((await t.Tasks.GetTaskAsync(task.Id))!.WorktreeId!.Value))!;

        await t.Sessions.StopSessionAsync(session.Id);

        Assert.Equal(SessionStatus.Paused, t.Sessions.GetSession(session.Id)!.Status);
        var paused = (await t.Tasks.GetTaskAsync(task.Id))!;
        // Pausing returns the task to Pending and unassigns its agent.
        Assert.Equal((TaskStatus.Pending, null), (paused.Status, paused.AssignedAgentId));
        Assert.False(t.Runtime.IsActive(agentId));
        // The worktree and its files survive the pause.
        Assert.True(Directory.Exists(worktree.Path));

        // Starting a paused session resumes it, and a new agent takes the task.
        await t.Sessions.StartSessionAsync(session.Id);
        var (resumedAgent, _) = await t.ApprovalAsync(task.Id);
        Assert.NotEqual(agentId, resumedAgent);
        Assert.Equal(SessionStatus.Running, t.Sessions.GetSession(session.Id)!.Status);
    }

    [Fact]
    public async Task DeletedSessionStopsItsAgentsAndDropsTheirRecordsButKeepsWorktrees()
    {
        await using var t = await Try.OpenAsync("delete", "Ask for edits");
        var task = await t.TaskAsync("Add notes");
        var session = await t.StartAsync("Delete", task);
        var (agentId, _) = await t.ApprovalAsync(task.Id);
        var worktreeId = (await t.Tasks.GetTaskAsync(task.Id))!.WorktreeId!.Value;

        await t.Sessions.DeleteSessionAsync(session.Id);

        Assert.Null(t.Sessions.GetSession(session.Id));
        Assert.False(t.Runtime.IsActive(agentId));
        // The session's agent records are gone, and the task is kept but no longer linked to the
        // session.
        Assert.Empty(await t.Get<IAgentSessionRepository>().GetBySessionAsync(session.Id));
        Assert.Null((await t.Tasks.GetTaskAsync(task.Id))!.SessionId);
        // The worktree directory is still on disk.
        Assert.True(Directory.Exists((await t.Get<IWorktreeService>().GetWorktreeAsync(worktreeId))!.Path));
    }

    [Fact]
    public async Task BaseBranchSetBeforeStartIsWhereTheSessionBranchIsCut_AndIsFixedAfterwards()
    {
        await using var t = await Try.OpenAsync("base", "Ask for edits");
        // A develop branch gets one commit that main lacks, and then main is checked out again, so
        // the base can't come from the checked-out branch.
        TestHost.Git(t.Repos[0].Path, "checkout", "-q", "-b", "develop");
        File.WriteAllText(Path.Combine(t.Repos[0].Path, "develop.txt"), "develop\n");
        TestHost.Git(t.Repos[0].Path, "add", ".");
        TestHost.Git(t.Repos[0].Path, "commit", "-q", "-m", "On develop");
        TestHost.Git(t.Repos[0].Path, "checkout", "-q", "main");
        var task = await t.TaskAsync("Add notes");
        var session = await t.Sessions.CreateSessionAsync("Base");
        await t.Sessions.AddTasksToSessionAsync(session.Id, [task.Id]);

        // The base branch is set while the session is only created, not yet started.
        await t.Sessions.SetBaseBranchAsync(session.Id, t.Repos[0].Id, "develop");
        await t.Sessions.StartSessionAsync(session.Id);

        var repo = t.Sessions.GetSession(session.Id)!.Repos[0];
        Assert.Equal("develop", repo.BaseBranch);
        // The session branch's newest commit is develop's, so the branch was cut from develop.
        Assert.Equal("On develop", t.Log(0, repo.BranchName!).Split('\n')[0]);
        // Once the session has started, the base is fixed and changing it throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => t.Sessions.SetBaseBranchAsync(session.Id, t.Repos[0].Id, "main"));
    }

    [Theory]
    [InlineData("once")]
    [InlineData("always")]
    [InlineData("deny")]
    public async Task AnsweredApprovalsDecideWhatTheAgentDoes(string answer)
    {
        await using var t = await Try.OpenAsync("approve-" + answer, "Ask for edits");
        var task = await t.TaskAsync("Add notes");
        await t.StartAsync("Approve", task);
        // The first approval is the agent's write; the commit request follows it.
        var (agentId, write) = await t.ApprovalAsync(task.Id);

        if (answer == "deny")
        {
            // Subscribed only now, so only attention raised after the denial counts.
            var attention = new Heard<Cerberus.Core.Sessions.Events.AgentAttentionEvent>();
            t.Get<IMessageBus>().Subscribe(attention);
            await t.Runtime.RespondToApprovalAsync(agentId, write.RequestId, new ApprovalDecision(false, "Not now."));
            // The agent stops without finishing; someone is asked to look rather than the task taken away.
            await t.WaitAsync(() => Task.FromResult(attention.Messages.Any(a => a.AgentId == agentId && a.Type == AttentionType.NeedsClarification)),
                raised => raised, "the agent to ask for attention");
            var held = (await t.Tasks.GetTaskAsync(task.Id))!;
            Assert.Equal(TaskStatus.InProgress, held.Status);
            // The denied write left no notes file in the worktree.
            Assert.False(File.Exists(Path.Combine((await t.Get<IWorktreeService>().GetWorktreeAsync(held.WorktreeId!.Value))!.Path, "add-notes.md")));
            return;
        }

        await t.Runtime.RespondToApprovalAsync(agentId, write.RequestId, new ApprovalDecision(true));
        // Waits until the pending approval is a different request: the commit that follows the
        // write.
        var (_, commit) = await t.WaitAsync(() => t.ApprovalAsync(task.Id), a => a.Approval.RequestId != write.RequestId, "the commit approval");
        Assert.Equal(AgentToolKind.Shell, commit.Tool.Kind);
        // For "always", the runtime proposes patterns to remember from the commit request. For
        // "once", no patterns are passed.
        var patterns = answer == "always" ? t.Runtime.AllowAlwaysPatterns(agentId, commit) : null;
        try
        {
            await t.Runtime.RespondToApprovalAsync(agentId, commit.RequestId, new ApprovalDecision(true), patterns);
            await t.WaitTaskAsync(task.Id, x => x.Status == TaskStatus.Completed, "the task to land");
            var saved = t.Get<ISettingsProvider>().GetSettings<AgentSettings>()!.AutoApprovePatterns.Split('\n');
            // Patterns are saved into AutoApprovePatterns only for "always"; for "once" the check
            // is false because patterns is null.
            Assert.Equal(answer == "always", patterns is { Count: > 0 } && patterns.All(saved.Contains));
        }
        finally
        {
            // The remembered patterns go back, so no other test's agent runs its commits unasked.
            var agents = t.Get<ISettingsProvider>().GetSettings<AgentSettings>()!;
            agents.AutoApprovePatterns = AgentSettings.DefaultAutoApprovePatterns;
            // Announcing the change passes the reset on to whatever listens for settings changes,
            // not only to this in-memory object.
            await t.Get<ISettingsProvider>().NotifySettingsChangedAsync(agents);
        }
    }

    [Fact]
    public async Task SentMessagesModeChangesAndInterruptsReachTheAgent()
    {
        await using var t = await Try.OpenAsync("talk", "Ask for edits");
        var task = await t.TaskAsync("Add notes");
        await t.StartAsync("Talk", task);
        var (agentId, _) = await t.ApprovalAsync(task.Id);

        // Interrupting drops the pending approval and leaves the agent idle, which the next two
        // checks confirm.
        await t.Runtime.InterruptAsync(agentId);
        await t.WaitAsync(() => Task.FromResult(t.Get<ISessionService>().GetSession(agentId)!.State), s => s == SessionState.Idle, "the interrupted agent to be idle");
        Assert.Null((await t.Runtime.GetSnapshotAsync(agentId)).PendingApproval);

        // Plan mode is set before the message, and the reply is expected to contain the "Plan
        // mode:" text.
        await t.Runtime.SetPermissionModeAsync(agentId, AgentPermissionMode.Plan);
        await t.Runtime.SendMessageAsync(agentId, "What is left to do?");

        var transcript = await t.WaitAsync(() => TranscriptAsync(t, agentId), s => s.Contains("Plan mode:"), "the reply");
        // The sent message itself appears in the transcript.
        Assert.Contains("What is left to do?", transcript);
    }

    [Fact]
    public async Task AgentWaitingOnTheUserIsNotifiedOnlyWhileUnfocusedAndTheClickOpensIt()
    {
        await using var t = await Try.OpenAsync("notify", "Ask for edits");
        // The registered native notifications are TitleBarNotifications, whose Shown list and
        // Click the test uses directly.
        var shown = (TitleBarNotifications)t.Get<INativeNotifications>();
        var opened = new Heard<AgentAttentionActivated>();
        t.Get<IMessageBus>().Subscribe(opened);
        // The approval is published after every consumer of the attention event has returned.
        var requested = new Heard<Cerberus.Core.Agents.Events.AgentApprovalRequestedEvent>();
        t.Get<IMessageBus>().Subscribe(requested);
        var focused = await t.TaskAsync("Add focused");
        await t.StartAsync("Focused", focused);
        var (focusedId, _) = await t.ApprovalAsync(focused.Id);
        // Waits for the focused agent's approval event, which means its attention was fully
        // handled, before asserting that no notification was shown.
        await t.WaitAsync(() => { lock (requested.Messages) return Task.FromResult(requested.Messages.Any(e => e.AgentId == focusedId)); }, heard => heard, "the attention to be handled");
        Assert.Empty(shown.Shown);

        // From here the window counts as unfocused, so the next agent's wait should raise a
        // notification.
        t.Get<WindowFocusTracker>().MarkUnfocused();
        var away = await t.TaskAsync("Add away");
        await t.StartAsync("Away", away);
        var (agentId, _) = await t.ApprovalAsync(away.Id);

        var notification = Assert.Single(await t.WaitAsync(() => Task.FromResult(shown.Shown), s => s.Count > 0, "a notification"));
        // The title is the session's name followed by "needs attention".
        Assert.Equal("Away needs attention", notification.Title);
        // Clicking the notification should publish AgentAttentionActivated for the agent that
        // waits.
        shown.Click(notification.Id);
        await t.WaitAsync(() => Task.FromResult(opened.Messages.Count), n => n > 0, "the click");
        Assert.Equal(agentId, Assert.Single(opened.Messages).AgentId);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AfterARestartLiveAgentsAreResumedAndTasksOfLostOnesBlocked(bool worktreeKept)
    {
        // Not wrapped in await using, because RestartAsync disposes this app itself.
        var t = await Try.OpenAsync("restart-" + worktreeKept, "Ask for edits");
        var task = await t.TaskAsync("Add notes");
        await t.StartAsync("Restart", task);
        var (agentId, _) = await t.ApprovalAsync(task.Id);
        if (!worktreeKept)
            TestHost.Git(t.Repos[0].Path, "worktree", "remove", "--force", (await t.Get<IWorktreeService>().GetWorktreeAsync((await t.Tasks.GetTaskAsync(task.Id))!.WorktreeId!.Value))!.Path);

        await using var again = await t.RestartAsync();

        if (worktreeKept)
        {
            Assert.True(again.Runtime.IsActive(agentId));
            // Resumed from its transcript, and told to carry on.
            var transcript = await again.WaitAsync(() => TranscriptAsync(again, agentId), s => s.Contains("Cerberus was restarted while you worked on this task."), "the restart message");
            Assert.Contains("You are working on: Add notes", transcript);
            var carried = (await again.Tasks.GetTaskAsync(task.Id))!;
            // The task is still in progress under the same agent id.
            Assert.Equal((TaskStatus.InProgress, agentId), (carried.Status, carried.AssignedAgentId));
        }
        else
        {
            // Without its worktree the agent can't resume. Its task is blocked with no agent, and
            // its session record is Errored.
            var blocked = await again.WaitTaskAsync(task.Id, x => x.Status == TaskStatus.Blocked, "the task to be blocked");
            Assert.Null(blocked.AssignedAgentId);
            Assert.Equal(SessionState.Errored, again.Get<ISessionService>().GetSession(agentId)!.State);
        }
    }
}

/*
 * Drives session landing end to end on the real program's services, over real git repositories
 * made by TestHost. The nested Landing fixture builds workspaces, tasks, a started session and
 * their worktrees. The tests then call ILandingService directly, or through the SessionLand shelf
 * and the Land All dialog rendered with bUnit, and check the effects in git: origin heads, merge
 * parents, removed worktrees and branches. Pure tests at the end cover remote URL parsing,
 * per-host pull request pages and RepoLanding.StateOf, and need no program. Every fixture owns its
 * app and disposes it through await using.
 */
using Bunit;
using Cerberus.Components.Pages;
using Cerberus.Components.Sessions;
using Cerberus.Components.Sessions.Commands;
using Cerberus.Core.Landing;
using Cerberus.Core.Landing.Services;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Verify;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Mythetech.Framework.Infrastructure.MessageBus;
using Xunit;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Tests;

/// <summary>
/// Each test prepares its own Landing, so the tests share no session, repo or origin with one
/// another.
/// </summary>
public class LandingTests
{
    /// <summary>
    /// The program with one workspace repo per entry of <c>remotes</c> ("" fetches from and pushes to a bare origin,
    /// a URL is fetched from there and pushed to a bare origin, null has no remote) and a started session over them.
    /// In the first repo "Add greeting" was done by an agent and landed on the session branch by Cerberus, and
    /// "Add notes" was committed on its own branch and marked done by hand, so it is not on the session branch; every
    /// other repo has one task landed by Cerberus.
    /// </summary>
    private sealed class Landing : IAsyncDisposable
    {
        /// <summary>
        /// Disposing the fixture disposes this app. The tests resolve every service from it.
        /// </summary>
        public required Hermes.Blazor.HermesBlazorApp App { get; init; }
        public required Session Session { get; init; }
        /// <summary>
        /// Holds one project id per repo, in the order of Repos, because AddProjectsAsync results
        /// are read back in the order the paths were given.
        /// </summary>
        public required List<Guid> Projects { get; init; }
        public required List<string> Repos { get; init; }
        public required Worktree SessionTree { get; init; }
        public required Dictionary<string, Worktree> TaskTrees { get; init; }
        /// <summary>
        /// The first repo holds both "Add greeting" and "Add notes". Most tests work on it alone.
        /// </summary>
        public Guid ProjectId => Projects[0];
        public string Repo => Repos[0];
        /// <summary>
        /// Rebuilds the bare origin path that PrepareAsync made for the first repo. That directory
        /// exists only if the first remote was not null.
        /// </summary>
        public string Origin => Path.Combine(TestHost.Home, "origins", Path.GetFileName(Repo) + ".git");
        /// <summary>
        /// Resolved on each access, so it always comes from the fixture's own app.
        /// </summary>
        public ILandingService Service => App.Services.GetRequiredService<ILandingService>();
        /// <summary>
        /// Reads the live SessionRepo of the first project. Tests see its Landing record change
        /// after the service lands or pushes again.
        /// </summary>
        public SessionRepo Entry => Session.RepoFor(ProjectId)!;
        /// <summary>
        /// Returns the commit id that the bare origin holds for the branch. Tests compare it with
        /// the session worktree's HEAD to prove a push happened.
        /// </summary>
        public string OriginHead(string branch) => TestHost.Git(Origin, "rev-parse", "refs/heads/" + branch);
        public ValueTask DisposeAsync() => App.DisposeAsync();

        /// <summary>
        /// Each remote argument produces one repo. A null remote leaves that repo with no origin at
        /// all.
        /// </summary>
        public static async Task<Landing> PrepareAsync(params string?[] remotes)
        {
            // With no arguments, one repo is made whose origin is a local bare repository.
            if (remotes.Length == 0) remotes = [""];
            // Builds the full program with its own registrations, so landing runs over the shipped
            // services and not over test doubles.
            var (_, app) = ProgramTests.BuildProgram();
            var sp = app.Services;
            var repos = new List<string>();
            foreach (var remote in remotes)
            {
                // Only the first repo gets the "land" name prefix. Every later one is "more".
                var repo = TestHost.NewRepo(repos.Count == 0 ? "land" : "more");
                repos.Add(repo);
                // A repo with no remote never gets a bare origin and never has main pushed.
                if (remote is null) continue;
                var origin = Path.Combine(TestHost.Home, "origins", Path.GetFileName(repo) + ".git");
                TestHost.Git(TestHost.Home, "init", "-q", "--bare", origin);
                // An empty string makes the bare origin both the fetch and the push URL. A real
                // URL becomes the fetch URL only.
                TestHost.Git(repo, "remote", "add", "origin", remote == "" ? origin : remote);
                // For a real URL, pushes are redirected to the local bare origin. Host detection
                // then sees the URL while pushes still land where OriginHead can read them.
                if (remote != "") TestHost.Git(repo, "remote", "set-url", "--push", "origin", origin);
                // Pushing main gives the origin the base branch, so session branches can later be
                // pushed beside it.
                TestHost.Git(repo, "push", "-q", "origin", "main");
            }

            var workspaces = sp.GetRequiredService<IWorkspaceService>();
            var ws = await workspaces.CreateWorkspaceAsync("Land");
            await workspaces.OpenWorkspaceAsync(ws.Id);
            var projects = (await workspaces.AddProjectsAsync(ws.Id, repos)).Value!.Results.Select(r => r.Repo!.Id).ToList();
            var tasks = sp.GetRequiredService<ITaskService>();
            // ByAgent chooses between two paths: the task is landed on the session branch and
            // completed as Cerberus, or it is left on its own branch and completed as a person.
            var work = new List<(CerberusTask Task, bool ByAgent)>
            {
                (await tasks.CreateTaskAsync(new CreateTaskRequest("Add greeting", "Write a greeting.", projects[0])), true),
                (await tasks.CreateTaskAsync(new CreateTaskRequest("Add notes", "Write notes.", projects[0])), false),
            };
            // Every repo after the first gets exactly one "Add changelog" task landed by an agent.
            foreach (var project in projects.Skip(1))
                work.Add((await tasks.CreateTaskAsync(new CreateTaskRequest("Add changelog", "Write a changelog.", project)), true));
            var sessions = sp.GetRequiredService<ISessionManager>();
            var session = await sessions.CreateSessionAsync("Landing try");
            // As after a start: a started session cuts the branch of every repo its added tasks target.
            session.StartedAt = DateTime.UtcNow;
            // Adding tasks to the already started session is what gives each targeted repo its
            // session branch and session worktree. The entries read below depend on it.
            await sessions.AddTasksToSessionAsync(session.Id, work.Select(w => w.Task.Id));

            var worktrees = sp.GetRequiredService<IWorktreeService>();
            var taskTrees = new Dictionary<string, Worktree>();
            foreach (var (task, byAgent) in work)
            {
                // Finds the session entry for the task's repo, together with that repo's session
                // worktree, where agent work is landed.
                var entry = session.RepoFor(task.TargetProjectId)!;
                var sessionTree = (await worktrees.GetWorktreeAsync(entry.WorktreeId!.Value))!;
                // Lower-cases the title and dashes its spaces, so "Add greeting" becomes
                // "add-greeting". That slug names the task worktree and the file the task commits,
                // "add-greeting.txt".
                var slug = task.Title.ToLowerInvariant().Replace(' ', '-');
                // Branches the task's worktree from the session branch, so a land there is a plain
                // fast-forward of one commit.
                var tree = await worktrees.CreateWorktreeForTaskAsync(entry.ProjectId, entry.BranchSlug!, slug, entry.BranchName);
                // Picks the task up for the session under a fresh agent id with the new worktree
                // and branch, as an agent run would.
                await tasks.PickUpAsync(task.Id, new TaskPickup(session.Id, session.Name, Guid.NewGuid(), "agent", tree.Id, tree.Branch));
                File.WriteAllText(Path.Combine(tree.Path, slug + ".txt"), task.Title + "\n");
                TestHost.Git(tree.Path, "add", ".");
                TestHost.Git(tree.Path, "commit", "-q", "-m", task.Title);
                // Only agent tasks reach the session branch. The assert stops the fixture at once
                // if that land does not succeed.
                if (byAgent)
                    Assert.Equal(LandOutcome.Landed, (await sp.GetRequiredService<ISessionBranches>().LandAsync(sessionTree.Path, tree.Branch)).Outcome);
                // Marks the task Completed. The change is credited to Cerberus for agent tasks and
                // to a person for "Add notes".
                await tasks.ReconcileAgentStatusAsync(task.Id, TaskStatus.Completed, true,
                    new TaskChangeSource(byAgent ? TaskActor.Cerberus : TaskActor.Person));
                // Keyed by title, so only the first repo's worktree is kept for the repeated "Add
                // changelog" title.
                taskTrees.TryAdd(task.Title, tree);
            }

            return new Landing
            {
                App = app, Session = session, Projects = projects, Repos = repos, TaskTrees = taskTrees,
                SessionTree = (await worktrees.GetWorktreeAsync(session.RepoFor(projects[0])!.WorktreeId!.Value))!,
            };
        }
    }

    /// <summary>
    /// Runs an external command and fails the test unless it exits with code 0. Its output is
    /// redirected and not read.
    /// </summary>
    private static void Run(string program, params string[] args)
    {
        using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(program, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    /// <summary>A renderer over the program's services, with MudBlazor's providers for dialogs and tooltips.</summary>
    private static BunitContext Ui(Landing land)
    {
        // Loose interop lets MudBlazor's JavaScript calls return defaults instead of throwing.
        var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddMudServices();
        // Any service the renderer lacks is taken from the landing program, so the components act
        // on the fixture's session.
        ui.Services.AddFallbackServiceProvider(land.App.Services);
        // Rendering the popover provider first lets tooltips and menus inside the tested
        // components render.
        ui.Render<MudPopoverProvider>();
        return ui;
    }

    /// <summary>
    /// The first repo has an origin and a "build" check. The second has no remote, and its
    /// changelog task is moved back to InReview, so it must show as still working.
    /// </summary>
    [Fact]
    public async Task LandShelfShowsEachReposStateWithTheSelectedReposDiffAndChecks()
    {
        await using var land = await Landing.PrepareAsync("", null);
        await land.App.Services.GetRequiredService<ICheckService>().AddCheckAsync(land.ProjectId, "build", "true");
        var tasks = land.App.Services.GetRequiredService<ITaskService>();
        var changelog = (await tasks.LoadTasksAsync()).Single(t => t.Title == "Add changelog");
        await tasks.ReconcileAgentStatusAsync(changelog.Id, TaskStatus.InReview, false, new TaskChangeSource(TaskActor.Cerberus));
        await using var ui = Ui(land);

        var shelf = ui.Render<SessionLand>(p => p.Add(x => x.SessionId, land.Session.Id));

        // The shelf loads the selected repo's diff asynchronously. Waiting for the greeting file
        // means the first repo's rows and diff have rendered.
        shelf.WaitForAssertion(() => Assert.Contains("add-greeting.txt", shelf.Markup));
        var rows = shelf.FindAll(".land-repo").Select(r => r.TextContent).ToList();
        Assert.Equal(2, rows.Count);
        // Both tasks of the first repo count as done, including "Add notes", which a person
        // completed. With an origin, pushing is offered.
        Assert.Contains("2 of 2 tasks", rows[0]);
        Assert.Contains("Ready to land", rows[0]);
        Assert.Contains("Push Branch", rows[0]);
        Assert.Contains("Working", rows[1]);
        // A repo that is still working offers no way to land.
        Assert.DoesNotContain("Merge Locally", rows[1]);
        // The summary and checks shown belong to the selected first repo only. The second repo's
        // diff with add-changelog.txt is not shown.
        Assert.Contains("2 tasks · checks: build", shelf.Markup);
        Assert.DoesNotContain("add-changelog.txt", shelf.Markup);
    }

    /// <summary>
    /// Both repos are ready here. The first has an origin and the second has none, so Land All must
    /// choose a different method for each.
    /// </summary>
    [Fact]
    public async Task LandAllShowsWhatEachReadyRepoLandsAndLandsThemOnConfirm()
    {
        await using var land = await Landing.PrepareAsync("", null);
        await using var ui = Ui(land);
        var dialogs = ui.Render<MudDialogProvider>();
        ui.Render<SessionCommandProvider>();

        // Publishing starts the Land All command, which waits on the dialog. The task is kept and
        // awaited only after the confirm click.
        var landing = land.App.Services.GetRequiredService<IMessageBus>().PublishAsync(new LandSessionRepos(land.Session.Id));

        dialogs.WaitForAssertion(() => Assert.Contains("Land All", dialogs.Markup));
        var branch = land.Entry.BranchName;
        // The dialog names each ready repo's target and says that "Add notes" stays out of the
        // landing and keeps its worktree and branch.
        Assert.Contains($"Push to origin/{branch}. Then the worktrees and branches of Add greeting are removed. Add notes is not included and keeps its worktree and branch.", dialogs.Markup);
        // The second repo has no remote, so its line is a local merge into main in its own
        // checkout.
        Assert.Contains($"Merge {branch} into main in {land.Repos[1]}.", dialogs.Markup);
        dialogs.FindAll("button").Single(b => b.TextContent.Trim() == "Land All").Click();
        await landing;

        // The methods are recorded per repo in session order: a push for the repo with an origin
        // and a local merge for the one without.
        Assert.Equal([LandingMethod.Push, LandingMethod.MergeLocally], land.Session.Repos.Select(r => r.Landing?.Method));
        Assert.Equal(TestHost.Git(land.SessionTree.Path, "rev-parse", "HEAD"), land.OriginHead(branch));
        // The changelog file now sits in the second repo's main checkout, which proves the merge
        // touched the working tree.
        Assert.True(File.Exists(Path.Combine(land.Repos[1], "add-changelog.txt")));
    }

    /// <summary>
    /// Previews and then pushes the first repo. It checks that the landed task's worktree and
    /// branch are removed, that the dropped task keeps its own, and that the landing record is
    /// persisted.
    /// </summary>
    [Fact]
    public async Task PushSendsTheSessionBranchToOriginRecordsTheLandingAndRemovesTheLandedTasksWorktreeAndBranch()
    {
        await using var land = await Landing.PrepareAsync();

        var preview = await land.Service.PreviewAsync(land.Session.Id, land.ProjectId, LandingMethod.Push);
        Assert.Equal("origin/" + land.Entry.BranchName, preview.Target);
        Assert.Equal(["Add greeting"], preview.Landed);
        // "Add notes" is counted as dropped because it was never landed on the session branch,
        // even though it is Completed.
        Assert.Equal(["Add notes"], preview.Dropped);

        var result = await land.Service.LandAsync(land.Session.Id, land.ProjectId, LandingMethod.Push);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(TestHost.Git(land.SessionTree.Path, "rev-parse", "HEAD"), land.OriginHead(land.Entry.BranchName));
        var greeting = land.TaskTrees["Add greeting"];
        Assert.False(Directory.Exists(greeting.Path));
        Assert.Empty(TestHost.Git(land.Repo, "branch", "--list", greeting.Branch));
        Assert.True(Directory.Exists(land.TaskTrees["Add notes"].Path));
        Assert.NotEmpty(TestHost.Git(land.Repo, "branch", "--list", land.TaskTrees["Add notes"].Branch));
        var sessions = land.App.Services.GetRequiredService<ISessionManager>();
        // Reloading sessions from storage before reading the record proves the landing was saved,
        // not only set in memory.
        await sessions.LoadSessionsAsync();
        var recorded = sessions.GetSession(land.Session.Id)!.RepoFor(land.ProjectId)!.Landing!;
        Assert.Equal(LandingMethod.Push, recorded.Method);
        Assert.Equal("origin/" + land.Entry.BranchName, recorded.LandedTo);
        // Totals (1, 1) means one landed task, "Add greeting", and one dropped task, "Add notes".
        Assert.Equal((1, 1), (recorded.Totals.TasksLanded, recorded.Totals.TasksDropped));
    }

    /// <summary>
    /// A local merge must be a true merge commit on main. Its first parent is the old main and its
    /// second parent is the session branch head.
    /// </summary>
    [Fact]
    public async Task MergeLocallyMakesAMergeCommitOnMain()
    {
        await using var land = await Landing.PrepareAsync();

        var result = await land.Service.LandAsync(land.Session.Id, land.ProjectId, LandingMethod.MergeLocally);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal("main", result.Landing!.LandedTo);
        // The merge commit's parent list, read from %P, is expected as exactly two ids in
        // first-parent order.
        var parents = TestHost.Git(land.Repo, "log", "-1", "--format=%P", "main").Split(' ');
        Assert.Equal([TestHost.Git(land.Repo, "rev-parse", "main~1"), TestHost.Git(land.SessionTree.Path, "rev-parse", "HEAD")], parents);
        Assert.StartsWith("Merge session Landing try", TestHost.Git(land.Repo, "log", "-1", "--format=%s", "main"));
        Assert.True(File.Exists(Path.Combine(land.Repo, "add-greeting.txt")));
        // Only work on the session branch is merged, so the hand-committed notes file stays off
        // main.
        Assert.False(File.Exists(Path.Combine(land.Repo, "add-notes.txt")));
    }

    /// <summary>
    /// Requires gh to log in successfully first. The remote is a GitHub SSH URL, while pushes still
    /// go to the local bare origin.
    /// </summary>
    [Fact]
    public async Task OpenPullRequestOnGitHubPushesTheBranchAndCreatesThePullRequestThroughGh()
    {
        Run("gh", "auth", "login");
        // Uses six hex characters of a new Guid to give each run its own repository name, so pull
        // request 1 and its record never come from an earlier run.
        var name = "widgets-" + Guid.NewGuid().ToString("N")[..6];
        await using var land = await Landing.PrepareAsync($"git@github.com:acme/{name}.git");

        var choices = await land.Service.GetChoicesAsync(land.Session.Id, land.ProjectId);
        // A GitHub remote puts the pull request first, and all three methods are available.
        Assert.Equal([LandingMethod.OpenPullRequest, LandingMethod.Push, LandingMethod.MergeLocally], choices.Select(c => c.Method));
        Assert.All(choices, c => Assert.True(c.Available));

        var result = await land.Service.LandAsync(land.Session.Id, land.ProjectId, LandingMethod.OpenPullRequest);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal($"https://github.com/acme/{name}/pull/1", result.OpenUrl);
        Assert.Equal(result.OpenUrl, result.Landing!.LandedTo);
        // No follow-up message is returned, because the pull request was created here and not left
        // for the user to finish.
        Assert.Null(result.Message);
        Assert.Equal(TestHost.Git(land.SessionTree.Path, "rev-parse", "HEAD"), land.OriginHead(land.Entry.BranchName));
        // Reads the JSON record that gh keeps for pull request 1 under the test home, and checks
        // base, head, title and body.
        var pull = System.Text.Json.JsonDocument.Parse(File.ReadAllText(
            Path.Combine(TestHost.Home, ".config", "gh", "pulls", "github.com", "acme", name, "1.json"))).RootElement;
        Assert.Equal("main", pull.GetProperty("base").GetString());
        Assert.Equal(land.Entry.BranchName, pull.GetProperty("head").GetString());
        Assert.Equal("Landing try", pull.GetProperty("title").GetString());
        // Line endings are normalised, so the body compares equal on any platform. It lists landed
        // tasks under Tasks and dropped ones under Not included.
        Assert.Equal("## Tasks\n\n- Add greeting\n\n## Not included\n\n- Add notes\n", pull.GetProperty("body").GetString()!.ReplaceLineEndings("\n"));
    }

    /// <summary>
    /// After a first push, a review fix is committed on the session branch. Renaming the bare
    /// origin away makes the next push fail, and restoring it lets the following one succeed.
    /// </summary>
    [Fact]
    public async Task PushAgainFailsWhileOriginIsUnreachableAndPushesTheFixesOnceItIsBack()
    {
        await using var land = await Landing.PrepareAsync();
        Assert.True((await land.Service.LandAsync(land.Session.Id, land.ProjectId, LandingMethod.Push)).Succeeded);
        // Kept so the second, successful push can be shown to stamp a later PushedAt.
        var landedAt = land.Entry.Landing!.LandedAt;
        File.WriteAllText(Path.Combine(land.SessionTree.Path, "review-fix.txt"), "fix\n");
        TestHost.Git(land.SessionTree.Path, "add", ".");
        TestHost.Git(land.SessionTree.Path, "commit", "-q", "-m", "Review fix");
        Directory.Move(land.Origin, land.Origin + ".away");

        var failed = await land.Service.PushAgainAsync(land.Session.Id, land.ProjectId);
        // The origin is restored between the two calls, so only the first call meets a missing
        // origin.
        Directory.Move(land.Origin + ".away", land.Origin);
        var pushed = await land.Service.PushAgainAsync(land.Session.Id, land.ProjectId);

        Assert.False(failed.Succeeded);
        Assert.Contains("origin", failed.Error);
        Assert.True(pushed.Succeeded, pushed.Error);
        Assert.Equal(TestHost.Git(land.SessionTree.Path, "rev-parse", "HEAD"), land.OriginHead(land.Entry.BranchName));
        Assert.True(land.Entry.Landing!.PushedAt > landedAt);
        // Neither the failed nor the successful push leaves a landing marked in progress.
        Assert.False(land.Service.IsLanding(land.Session.Id, land.ProjectId));
    }

    /// <summary>
    /// Each refusal is caused and then undone before the next one, so only one condition blocks at
    /// a time. A clean merge then succeeds and a second landing is refused.
    /// </summary>
    [Fact]
    public async Task LandingIsRefusedForAWorkingRepo_AMergeOffTheBaseBranchOrOverLocalChanges_AndASecondLanding()
    {
        await using var land = await Landing.PrepareAsync();
        var (sessionId, projectId, service) = (land.Session.Id, land.ProjectId, land.Service);
        var tasks = land.App.Services.GetRequiredService<ITaskService>();
        var notes = (await tasks.LoadTasksAsync()).Single(t => t.Title == "Add notes");

        // Moving "Add notes" back to InReview leaves a task that is not Completed, so the repo
        // cannot land.
        await tasks.ReconcileAgentStatusAsync(notes.Id, TaskStatus.InReview, false, new TaskChangeSource(TaskActor.Cerberus));
        Assert.Contains("can land once every one of its tasks is Completed", (await service.LandAsync(sessionId, projectId, LandingMethod.MergeLocally)).Error);
        await tasks.ReconcileAgentStatusAsync(notes.Id, TaskStatus.Completed, true, new TaskChangeSource(TaskActor.Person));

        // Switches the repo's own checkout off main. A local merge must run on the base branch.
        TestHost.Git(land.Repo, "switch", "-q", "-c", "elsewhere");
        Assert.Contains("Your checkout is on elsewhere, not main", (await service.LandAsync(sessionId, projectId, LandingMethod.MergeLocally)).Error);
        TestHost.Git(land.Repo, "switch", "-q", "main");
        File.AppendAllText(Path.Combine(land.Repo, "README.md"), "local edit\n");
        Assert.Contains("uncommitted changes", (await service.LandAsync(sessionId, projectId, LandingMethod.MergeLocally)).Error);
        // Discards the README edit so the clean-checkout condition holds again.
        TestHost.Git(land.Repo, "checkout", "--", "README.md");

        Assert.True((await service.LandAsync(sessionId, projectId, LandingMethod.MergeLocally)).Succeeded);
        // Once a repo has a recorded landing, any other method is refused, here Push after
        // MergeLocally.
        Assert.Contains("has already landed", (await service.LandAsync(sessionId, projectId, LandingMethod.Push)).Error);
    }

    /// <summary>
    /// Each row gives a remote URL or null, the expected order of choices, whether Push is
    /// available, and the pull request refusal reason, where null means it is available.
    /// </summary>
    [Theory]
    // No remote: only a local merge can land; a pull request says why not.
    [InlineData(null, new[] { LandingMethod.Push, LandingMethod.OpenPullRequest, LandingMethod.MergeLocally }, false, "no remote")]
    // A host Cerberus has no pull request page for: push first, then open one there.
    [InlineData("https://git.example.com/acme/widgets.git", new[] { LandingMethod.Push, LandingMethod.OpenPullRequest, LandingMethod.MergeLocally }, true, "cannot open pull requests on git.example.com")]
    // GitLab opens its merge request page in the browser.
    [InlineData("https://gitlab.com/acme/widgets.git", new[] { LandingMethod.OpenPullRequest, LandingMethod.Push, LandingMethod.MergeLocally }, true, null)]
    public async Task ChoicesFollowTheRemote(string? url, LandingMethod[] order, bool canPush, string? pullRequestReason)
    {
        await using var land = await Landing.PrepareAsync(url);

        var choices = await land.Service.GetChoicesAsync(land.Session.Id, land.ProjectId);

        Assert.Equal(order, choices.Select(c => c.Method));
        Assert.Equal(canPush, choices.Single(c => c.Method == LandingMethod.Push).Available);
        Assert.True(choices.Single(c => c.Method == LandingMethod.MergeLocally).Available);
        var pullRequest = choices.Single(c => c.Method == LandingMethod.OpenPullRequest);
        Assert.Equal(pullRequestReason is null, pullRequest.Available);
        if (pullRequestReason is not null) Assert.Contains(pullRequestReason, pullRequest.Reason);
        // Only the GitLab row goes on to land, checking the new merge request URL with the escaped
        // session branch and the message that tells the user to finish on that page.
        if (url?.Contains("gitlab") == true)
        {
            var result = await land.Service.LandAsync(land.Session.Id, land.ProjectId, LandingMethod.OpenPullRequest);
            Assert.True(result.Succeeded, result.Error);
            Assert.Equal("https://gitlab.com/acme/widgets/-/merge_requests/new?merge_request%5Bsource_branch%5D="
                + Uri.EscapeDataString(land.Entry.BranchName) + "&merge_request%5Btarget_branch%5D=main", result.OpenUrl);
            Assert.Contains("finish the pull request on the page that opened", result.Message);
        }
    }

    /// <summary>
    /// Each row is a remote URL and its expected host, owner, repo, host kind and new pull request
    /// page for merging "feat/x" into main.
    /// </summary>
    [Theory]
    [InlineData("git@github.com:acme/widgets.git", "github.com", "acme", "widgets", GitHostKind.GitHub, "https://github.com/acme/widgets/compare/main...feat/x?expand=1")]
    [InlineData("https://GitHub.com/acme/widgets", "github.com", "acme", "widgets", GitHostKind.GitHub, "https://github.com/acme/widgets/compare/main...feat/x?expand=1")]
    [InlineData("ssh://git@gitlab.com:2222/group/sub/widgets.git", "gitlab.com", "group/sub", "widgets", GitHostKind.GitLab, "https://gitlab.com/group/sub/widgets/-/merge_requests/new?merge_request%5Bsource_branch%5D=feat%2Fx&merge_request%5Btarget_branch%5D=main")]
    [InlineData("https://user@bitbucket.org/acme/widgets.git", "bitbucket.org", "acme", "widgets", GitHostKind.Bitbucket, "https://bitbucket.org/acme/widgets/pull-requests/new?source=feat%2Fx&dest=main")]
    [InlineData("https://dev.azure.com/org/proj/_git/widgets", "dev.azure.com", "org/proj", "widgets", GitHostKind.AzureDevOps, "https://dev.azure.com/org/proj/_git/widgets/pullrequestcreate?sourceRef=feat%2Fx&targetRef=main")]
    [InlineData("git@ssh.dev.azure.com:v3/org/proj/widgets", "dev.azure.com", "org/proj", "widgets", GitHostKind.AzureDevOps, "https://dev.azure.com/org/proj/_git/widgets/pullrequestcreate?sourceRef=feat%2Fx&targetRef=main")]
    [InlineData("git://git.example.com/acme/widgets.git", "git.example.com", "acme", "widgets", GitHostKind.Unknown, null)]
    public void RemoteUrlsParseToTheirHostOwnerRepoAndPullRequestPage(string url, string host, string owner, string repo, GitHostKind kind, string? page)
    {
        Assert.True(GitRemote.TryParse(url, out var remote));
        Assert.Equal(new GitRemote(host, owner, repo, kind), remote);
        if (page is null) Assert.Throws<InvalidOperationException>(() => BrowserGitHost.NewPullRequestUrl(remote!, "main", "feat/x"));
        else Assert.Equal(page, BrowserGitHost.NewPullRequestUrl(remote!, "main", "feat/x"));
    }

    /// <summary>
    /// None of these carries both a host and an owner: an empty string, a bare path, a file URL,
    /// and a GitHub URL with no owner segment.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("/srv/git/widgets.git")]
    [InlineData("file:///srv/git/widgets.git")]
    [InlineData("https://github.com/widgets.git")]
    public void RemoteUrlsWithoutHostAndOwnerDoNotParse(string url)
    {
        Assert.False(GitRemote.TryParse(url, out var remote));
        Assert.Null(remote);
    }

    /// <summary>
    /// Each row gives whether a landing is recorded, whether a session branch exists,
    /// comma-separated task statuses, whether those tasks are assigned, and the expected state.
    /// </summary>
    [Theory]
    // A recorded landing wins over any task state.
    [InlineData(true, true, "InProgress", false, RepoLandingState.Landed)]
    [InlineData(false, false, "Completed", false, RepoLandingState.NotStarted)]
    // No task for the repo never counts as ready.
    [InlineData(false, true, "", false, RepoLandingState.Working)]
    [InlineData(false, true, "Completed,Completed", false, RepoLandingState.Ready)]
    [InlineData(false, true, "Completed,InReview", false, RepoLandingState.Working)]
    // Completed but still held by an agent.
    [InlineData(false, true, "Completed", true, RepoLandingState.Working)]
    public void RepoLandingStateFollowsItsBranchTasksAndLanding(bool landed, bool hasBranch, string statuses, bool assigned, RepoLandingState expected)
    {
        var projectId = Guid.NewGuid();
        // BranchName is set to null when no branch exists, so a repo whose branch was never cut
        // can be modelled.
        var repo = new SessionRepo { ProjectId = projectId, BaseBranch = "main", BranchName = hasBranch ? "cerberus-session/x" : null!, Landing = landed ? new SessionLanding() : null };
        // An empty statuses string yields no tasks for the repo. A Pending task for another
        // project is always appended, so StateOf must ignore tasks of other repos.
        var tasks = statuses.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => new CerberusTask { TargetProjectId = projectId, Status = Enum.Parse<TaskStatus>(s), AssignedAgentId = assigned ? Guid.NewGuid() : null })
            .Append(new CerberusTask { TargetProjectId = Guid.NewGuid(), Status = TaskStatus.Pending });

        Assert.Equal(expected, RepoLanding.StateOf(repo, tasks));
    }
}

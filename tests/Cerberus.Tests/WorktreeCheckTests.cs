/*
 * Covers worktrees, diffs, checks, the hosted terminal and the editor command, partly through the
 * rendered UI and partly through the core services alone. UI tests use a Ui that renders the
 * dialog hosts and the create-command handler and sets up the terminal JS module loosely, so the
 * writes sent to the terminal view can be inspected. Service tests build a fresh provider with
 * TestHost.CoreServices. Both kinds first open a new repo in a new workspace, since worktrees and
 * checks hang off a project id, and every wait is bounded by one shared limit.
 */
using Bunit;
using Bunit.Rendering;
using Cerberus.Components.Create;
using Cerberus.Components.Create.Commands;
using Cerberus.Components.Pages;
using Cerberus.Components.Shared;
using Cerberus.Components.Worktrees;
using Cerberus.Core.Diffs;
using Cerberus.Core.Settings;
using Cerberus.Core.Terminals;
using Cerberus.Core.Verify;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Xunit;

namespace Cerberus.Tests;

/// <summary>These jobs open workspaces on the shared database and settings folder, so they run alone.</summary>
[CollectionDefinition(nameof(WorktreeCheckTests), DisableParallelization = true)]
public class WorktreeCheckCollection;

[Collection(nameof(WorktreeCheckTests))]
public class WorktreeCheckTests
{
    /// <summary>
    /// Twenty seconds, longer than the bunit default set in TestHost, because these waits cover
    /// real git and make processes.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>A bunit renderer on the program's own registrations, with the dialog host and the
    /// create-command handler rendered as the layout does.</summary>
    private sealed class Ui : IAsyncDisposable
    {
        public BunitContext Context { get; } = ProgramTests.ProgramUi();
        public IRenderedComponent<ContainerFragment> Shell { get; }
        public BunitJSModuleInterop Terminal { get; }
        public string Repo { get; private set; } = "";
        public Guid ProjectId { get; private set; }

        public Ui()
        {
            // Loose mode answers any call on the terminal module with a default result, so the
            // view renders without real JS. Invocations still records each call for the tests to
            // read.
            Terminal = Context.JSInterop.SetupModule("./_content/Cerberus.Components/terminal.js");
            Terminal.Mode = JSRuntimeMode.Loose;
            Shell = Context.Render(b =>
            {
                b.OpenComponent<MudPopoverProvider>(0);
                b.CloseComponent();
                b.OpenComponent<MudDialogProvider>(1);
                b.CloseComponent();
                b.OpenComponent<CreateCommandProvider>(2);
                b.CloseComponent();
            });
        }

        public T Get<T>() where T : notnull => Context.Services.GetRequiredService<T>();

        /// <summary>
        /// Opens the workspace before adding the repo, and keeps the new project's id for creating
        /// worktrees and checks.
        /// </summary>
        public async Task OpenRepoAsync(string makefile)
        {
            Repo = NewRepo(makefile);
            var workspaces = Get<IWorkspaceService>();
            var workspace = await workspaces.CreateWorkspaceAsync("Try");
            await workspaces.OpenWorkspaceAsync(workspace.Id);
            ProjectId = (await workspaces.AddProjectsAsync(workspace.Id, [Repo])).Value!.Results[0].Repo!.Id;
        }

        public void Click(string text) => Shell.WaitForAssertion(() =>
            Shell.FindAll("button").First(b => b.TextContent.Trim() == text).Click(), Wait);

        public ValueTask DisposeAsync() => Context.DisposeAsync();
    }

    /// <summary>A repo on main, with a committed Makefile when one is given.</summary>
    private static string NewRepo(string? makefile)
    {
        var repo = TestHost.NewRepo("wt");
        if (makefile is null) return repo;
        File.WriteAllText(Path.Combine(repo, "Makefile"), makefile);
        TestHost.Git(repo, "add", ".");
        TestHost.Git(repo, "commit", "-q", "-m", "make");
        return repo;
    }

    /// <summary>
    /// Runs read every 50 ms until done accepts a value, and returns that value. WaitAsync throws a
    /// TimeoutException once Wait has passed.
    /// </summary>
    private static Task<T> Until<T>(Func<Task<T>> read, Func<T, bool> done) => Task.Run(async () =>
    {
        for (var value = await read(); ; value = await read())
            if (done(value)) return value;
            else await Task.Delay(50);
    }).WaitAsync(Wait);

    /// <summary>
    /// git branch --list prints nothing for a missing branch, and Git trims the output, so the
    /// length is zero only then.
    /// </summary>
    private static bool BranchExists(string repo, string branch) => TestHost.Git(repo, "branch", "--list", branch).Length > 0;

    /// <summary>
    /// The dialog's first input takes the worktree name and the second the base branch. The new
    /// worktree must exist as a folder and as a branch. An edit then shows as Changes in the panel,
    /// and deleting asks first because of uncommitted changes. Force Delete then removes both the
    /// folder and the branch.
    /// </summary>
    [Fact]
    public async Task NewWorktree_IsListedWithItsRealStatus_AndADirtyOneIsForcedAfterAsking()
    {
        await using var ui = new Ui();
        await ui.OpenRepoAsync("test:\n\ttrue\n");

        await ui.Get<IMessageBus>().PublishAsync(new CreateWorktree());
        ui.Shell.WaitForAssertion(() => ui.Shell.Find(".mud-dialog input").Input("spike"), Wait);
        ui.Shell.FindAll(".mud-dialog input")[1].Input("main");
        ui.Shell.Find(".new-worktree-confirm").Click();
        ui.Shell.WaitForAssertion(() => Assert.Empty(ui.Shell.FindAll(".mud-dialog")), Wait);
        var worktree = (await ui.Get<IWorktreeService>().ListWorktreesAsync()).Single();
        Assert.True(Directory.Exists(worktree.Path));
        Assert.True(BranchExists(ui.Repo, worktree.Branch));

        File.WriteAllText(Path.Combine(worktree.Path, "README.md"), "edited\n");
        var page = ui.Context.Render<WorktreesPanel>();
        page.WaitForAssertion(() => Assert.Contains("Changes", page.Find(".worktree-list-item").TextContent), Wait);

        page.Find("button[aria-label='Delete worktree']").Click();
        ui.Shell.WaitForAssertion(() => Assert.Contains("uncommitted changes", ui.Shell.Find(".mud-dialog").TextContent), Wait);
        ui.Click("Force Delete");
        page.WaitForAssertion(() =>
        {
            Assert.False(Directory.Exists(worktree.Path));
            Assert.False(BranchExists(ui.Repo, worktree.Branch));
        }, Wait);
    }

    [Fact]
    public async Task ChangesPage_ListsTheChangedFileAndShowsItsPatch()
    {
        await using var ui = new Ui();
        await ui.OpenRepoAsync("test:\n\ttrue\n");
        var worktree = await ui.Get<IWorktreeService>().CreateWorktreeAsync(ui.ProjectId, "edit");
        File.WriteAllText(Path.Combine(worktree.Path, "README.md"), "# wt\nmore\n");

        var page = ui.Context.Render<WorktreeChanges>(p => p.Add(x => x.WorktreeId, worktree.Id));

        page.WaitForAssertion(() =>
        {
            Assert.Equal("MREADME.md+1-0", string.Concat(page.Find(".diff-file-row").TextContent.Where(c => !char.IsWhiteSpace(c))));
            Assert.Equal("@@ -1,1 +1,2 @@", page.Find(".hunk-header").TextContent.Trim());
            Assert.Contains(page.FindAll(".diff-line"), line => line.TextContent.Contains("+more"));
        }, Wait);
    }

    /// <summary>
    /// The test target prints and then sleeps two seconds, so the run is still going when its
    /// output is seen; the lint target fails. The suggestion adds make test and Lint is added by
    /// hand. Run all then records Passed for the test check and Failed for Lint. A new commit in
    /// the worktree marks both results out of date.
    /// </summary>
    [Fact]
    public async Task Checks_SetUpFromASuggestion_RunAllLive_PassAndFail_ThenStaleOnANewCommit()
    {
        await using var ui = new Ui();
        await ui.OpenRepoAsync("test:\n\t@echo testing; sleep 2\n\nlint:\n\tfalse\n");
        var worktree = await ui.Get<IWorktreeService>().CreateWorktreeAsync(ui.ProjectId, "checks");
        ui.Get<NavigationManager>().NavigateTo(WorktreeRoutes.Checks(worktree.Id));
        var page = ui.Context.Render<WorktreeChanges>(p => p.Add(x => x.WorktreeId, worktree.Id));

        page.WaitForAssertion(() => page.FindAll("button").Single(b => b.TextContent.Trim() == "Set up checks").Click(), Wait);
        ui.Shell.WaitForAssertion(() => ui.Shell.FindAll(".repo-check-suggestion").Single(s => s.TextContent.Contains("make test · Makefile"))
            .QuerySelector("button")!.Click(), Wait);
        ui.Shell.WaitForAssertion(() => Assert.Single(ui.Shell.FindAll(".repo-check-row .repo-check-name:not(.repo-check-new-name)")), Wait);
        ui.Shell.Find(".repo-check-new-name input").Input("Lint");
        ui.Shell.Find(".repo-check-new-command input").Input("make lint");
        ui.Shell.Find(".repo-check-new-add button").Click();
        // One row is the form for entering a new check, so the count minus one is two once both
        // checks are saved.
        ui.Shell.WaitForAssertion(() => Assert.Equal(2, ui.Shell.FindAll(".repo-check-row").Count - 1), Wait);
        ui.Click("Done");

        page.WaitForAssertion(() => page.Find(".check-run-all button").Click(), Wait);
        var runner = ui.Get<ICheckRunner>();
        // The terminal view is written to without a render, so it is polled.
        await Until(() => Task.FromResult(ui.Terminal.Invocations["write"]), w => w.Any(w => $"{w.Arguments[1]}".Contains("testing")));
        Assert.True(runner.IsRunningAny(worktree.Id));
        var results = await Until(() => ui.Get<ICheckService>().GetResultsAsync(worktree.Id), r => r.Count == 2 && !runner.IsRunningAny(worktree.Id));
        // OrderBy on a bool puts false first, so the other result comes before Lint whatever order
        // the results were stored in.
        Assert.Equal([CheckOutcome.Passed, CheckOutcome.Failed], results.OrderBy(r => r.CheckName == "Lint").Select(r => r.Outcome));

        File.WriteAllText(Path.Combine(worktree.Path, "new.txt"), "x\n");
        TestHost.Git(worktree.Path, "add", ".");
        TestHost.Git(worktree.Path, "commit", "-q", "-m", "moved");
        var again = ui.Context.Render<WorktreeChanges>(p => p.Add(x => x.WorktreeId, worktree.Id));
        // A fresh render reads the stored results against the worktree's new commit, so both show
        // as out of date.
        again.WaitForAssertion(() => Assert.Equal(2, again.FindAll(".check-out-of-date").Count), Wait);
    }

    /// <summary>
    /// The key is built from two new GUIDs, so nothing else uses it. The view is opened on it
    /// before anything runs there, and output from the run started afterwards must still reach that
    /// view.
    /// </summary>
    [Fact]
    public async Task CheckOutput_AttachesLive_WhenTheRunStartsAfterTheViewOpenedOnIt()
    {
        await using var ui = new Ui();
        var key = ICheckRunner.KeyFor(Guid.NewGuid(), Guid.NewGuid());
        ui.Context.Render<Cerberus.Components.Terminals.HostedTerminalView>(p => p.Add(x => x.Key, key).Add(x => x.ReadOnly, true));

        await ui.Get<ITerminalHost>().StartAsync(key, new TerminalLaunch(TestHost.Home, "echo live; sleep 2"), 80, 24);

        await Until(() => Task.FromResult(ui.Terminal.Invocations["write"]), w => w.Any(w => $"{w.Arguments[1]}".Contains("live")));
    }

    [Fact]
    public async Task OpenInEditor_RunsTheConfiguredCommand_AndIsHiddenWhenItIsBlank()
    {
        await using var ui = new Ui();
        var folder = Directory.CreateDirectory(Path.Combine(TestHost.Home, "editor-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        var marker = Path.Combine(folder, "opened.txt");
        var general = ui.Get<ISettingsProvider>().GetSettings<GeneralSettings>()!;
        // The doubled braces come out as a literal {path}. sh -c passes the next argument as $0,
        // which the script writes into the marker file, so the file shows which folder was passed.
        general.EditorCommand = $"sh -c 'echo \"$0\" > {marker}' \"{{path}}\"";

        ui.Context.Render<OpenInEditorButton>(p => p.Add(x => x.Folder, folder)).Find("button").Click();
        ui.Shell.WaitForAssertion(() => Assert.Equal(folder, File.ReadAllText(marker).Trim()), Wait);

        // A command of only whitespace counts as blank, so no button is rendered at all.
        general.EditorCommand = " ";
        Assert.Empty(ui.Context.Render<OpenInEditorButton>(p => p.Add(x => x.Folder, folder)).FindAll("button"));
    }

    public enum Run { Exit, Stop, FolderGone }

    /// <summary>
    /// A single check ends in one of four ways: exit 0 passes, exit 3 fails, a stopped sleep ends
    /// Stopped, and a deleted worktree folder gives CouldNotStart. The summary counts Stopped as
    /// neither passed nor failed (0 of 1 checks passed), but counts CouldNotStart as a failure.
    /// </summary>
    [Theory]
    [InlineData("true", Run.Exit, CheckOutcome.Passed, "1 of 1 checks passed")]
    [InlineData("exit 3", Run.Exit, CheckOutcome.Failed, "1 of 1 checks failed")]
    [InlineData("sleep 30", Run.Stop, CheckOutcome.Stopped, "0 of 1 checks passed")]
    [InlineData("true", Run.FolderGone, CheckOutcome.CouldNotStart, "1 of 1 checks failed")]
    public async Task CheckRun_EndsInItsOutcome_AndCountsInTheSummary(string command, Run run, CheckOutcome outcome, string label)
    {
        await using var services = TestHost.CoreServices();
        var (projectId, _) = await OpenRepoAsync(services);
        var worktree = await services.GetRequiredService<IWorktreeService>().CreateWorktreeAsync(projectId, "run");
        var checks = services.GetRequiredService<ICheckService>();
        var runner = services.GetRequiredService<ICheckRunner>();
        var check = await checks.AddCheckAsync(projectId, "Check", command);
        if (run == Run.FolderGone) Directory.Delete(worktree.Path, recursive: true);

        var running = runner.RunAsync(worktree.Id, check.Id);
        if (run == Run.Stop)
        {
            // Stop is sent only once the terminal host lists the check's key, so it reaches a run
            // that has started.
            var host = services.GetRequiredService<ITerminalHost>();
            while (host.Find(ICheckRunner.KeyFor(worktree.Id, check.Id)) is null) await Task.Delay(50);
            await runner.StopAsync(worktree.Id, check.Id);
        }
        var result = await running.WaitAsync(Wait);

        Assert.Equal(outcome, result.Outcome);
        var summary = CheckSummary.From([check], await checks.GetResultsAsync(worktree.Id), runner.IsRunningAny(worktree.Id));
        Assert.Equal(label, summary.Label);
    }

    /// <summary>
    /// Checks are added as Fails, Never, Passes. Moving the third up by two gives Passes, Fails,
    /// Never. Run all passes the first, fails the second and never reaches Never.
    /// </summary>
    [Fact]
    public async Task RunAll_GoesInTheUsersOrder_AndStopsAtTheFirstCheckThatDoesNotPass()
    {
        await using var services = TestHost.CoreServices();
        var (projectId, _) = await OpenRepoAsync(services);
        var worktree = await services.GetRequiredService<IWorktreeService>().CreateWorktreeAsync(projectId, "all");
        var checks = services.GetRequiredService<ICheckService>();
        await checks.AddCheckAsync(projectId, "Fails", "false");
        await checks.AddCheckAsync(projectId, "Never", "true");
        await checks.AddCheckAsync(projectId, "Passes", "true");
        await checks.MoveCheckAsync((await checks.GetChecksAsync(projectId))[2].Id, -2);

        var results = await services.GetRequiredService<ICheckRunner>().RunAllAsync(worktree.Id).WaitAsync(Wait);

        Assert.Equal(["Passes", "Fails"], results.Select(r => r.CheckName));
    }

    /// <summary>
    /// Suggestions come from marker files. Scripts named test and lint in package.json become npm
    /// run commands, while start is not suggested. A Makefile suggests make test only for a real
    /// test target, not for a variable named test. A .csproj gives build and test, pytest settings
    /// in pyproject give pytest, and invalid JSON gives nothing. Once the first suggestion is added
    /// as a check, it is no longer suggested.
    /// </summary>
    [Theory]
    [InlineData("package.json", "{\"scripts\":{\"test\":\"jest\",\"start\":\"node .\",\"lint\":\"x\"}}", "npm run lint,npm run test")]
    [InlineData("Makefile", "CHECK := 1\ntest: build\n\ttrue\n", "make test")]
    [InlineData("Makefile", "test := 1\n", "")]
    [InlineData("app.csproj", "<Project />", "dotnet build,dotnet test")]
    [InlineData("pyproject.toml", "[tool.pytest.ini_options]\n", "pytest")]
    [InlineData("package.json", "{ not json", "")]
    public async Task Suggestions_ComeFromTheRepoFiles_AndLeaveOutChecksAlreadyAdded(string file, string content, string expected)
    {
        await using var services = TestHost.CoreServices();
        // makefile: null keeps a Makefile out of the repo, so the only marker file is the one
        // written below.
        var (projectId, repo) = await OpenRepoAsync(services, makefile: null);
        File.WriteAllText(Path.Combine(repo, file), content);
        var checks = services.GetRequiredService<ICheckService>();

        // Commands are sorted before joining, so the comparison does not depend on the order the
        // service returns them.
        var suggested = (await checks.SuggestAsync(projectId)).Select(s => s.Command).Order().ToList();
        Assert.Equal(expected, string.Join(',', suggested));
        if (suggested.Count == 0) return;

        await checks.AddCheckAsync(projectId, "Mine", suggested[0]);
        Assert.DoesNotContain(suggested[0], (await checks.SuggestAsync(projectId)).Select(s => s.Command));
    }

    public enum Change { None, Dirty, Committed, Attached }

    /// <summary>
    /// Dirty leaves an uncommitted edit. Committed commits it on the worktree branch, giving one
    /// commit and Idle again. Attached edits and attaches a session, which reports Active even with
    /// dirty files.
    /// </summary>
    [Theory]
    [InlineData(Change.None, WorktreeStatus.Idle, 0)]
    [InlineData(Change.Dirty, WorktreeStatus.HasChanges, 0)]
    [InlineData(Change.Committed, WorktreeStatus.Idle, 1)]
    [InlineData(Change.Attached, WorktreeStatus.Active, 0)]
    public async Task RefreshStatus_ReadsTheWorktreesRealState(Change change, WorktreeStatus status, int commits)
    {
        await using var services = TestHost.CoreServices();
        var (projectId, _) = await OpenRepoAsync(services);
        var worktrees = services.GetRequiredService<IWorktreeService>();
        var worktree = await worktrees.CreateWorktreeAsync(projectId, "state");
        if (change is Change.Dirty or Change.Committed or Change.Attached) File.WriteAllText(Path.Combine(worktree.Path, "README.md"), "edited\n");
        if (change == Change.Committed) TestHost.Git(worktree.Path, "commit", "-q", "-am", "edit");
        if (change == Change.Attached) await worktrees.AttachAsync(worktree.Id, Guid.NewGuid());

        await worktrees.RefreshStatusAsync(worktree.Id);

        var refreshed = (await worktrees.GetWorktreeAsync(worktree.Id))!;
        Assert.Equal((status, commits), (refreshed.Status, refreshed.CommitCount));
    }

    /// <summary>
    /// Case one: a plain delete of a dirty worktree throws, then a forced delete removes it and its
    /// branch. Case two: a forced delete of a dirty worktree also takes the branch. Case three: a
    /// committed edit lets the folder go but leaves the branch, since its commit is not merged.
    /// </summary>
    [Theory]
    [InlineData(false, false, false, true)]
    [InlineData(false, true, false, false)]
    [InlineData(true, false, true, false)]
    public async Task DeleteWorktree_RemovesItsFolder_AndItsBranchOnlyWhenGitAgrees(bool committed, bool force, bool branchLeft, bool dirtyRefused)
    {
        await using var services = TestHost.CoreServices();
        var (projectId, repo) = await OpenRepoAsync(services);
        var worktrees = services.GetRequiredService<IWorktreeService>();
        var worktree = await worktrees.CreateWorktreeAsync(projectId, "gone");
        File.WriteAllText(Path.Combine(worktree.Path, "README.md"), "edited\n");
        if (committed) TestHost.Git(worktree.Path, "commit", "-q", "-am", "edit");

        if (dirtyRefused)
            await Assert.ThrowsAsync<InvalidOperationException>(() => worktrees.DeleteWorktreeAsync(worktree.Id));
        // force is also set in the refused case, so this second call deletes what the first
        // refused.
        await worktrees.DeleteWorktreeAsync(worktree.Id, force: force || dirtyRefused);

        Assert.False(Directory.Exists(worktree.Path));
        Assert.Null(await worktrees.GetWorktreeAsync(worktree.Id));
        Assert.Equal(branchLeft, BranchExists(repo, worktree.Branch));
    }

    public enum Kind { Added, Deleted, Renamed, Binary }

    /// <summary>
    /// Each case makes one commit on a work branch off main and diffs against main, so CommitsAhead
    /// is 1. Added text counts +1 -0, a deletion +0 -1, and a pure rename +0 -0 with OldPath set
    /// and no lines. Bytes containing zeros are reported as binary.
    /// </summary>
    [Theory]
    [InlineData(Kind.Added, DiffFileStatus.Added, "new.txt", null, "+1 -0")]
    [InlineData(Kind.Deleted, DiffFileStatus.Deleted, "README.md", null, "+0 -1")]
    [InlineData(Kind.Renamed, DiffFileStatus.Renamed, "docs/guide.md", "Makefile", "+0 -0")]
    [InlineData(Kind.Binary, DiffFileStatus.Added, "logo.bin", null, "binary")]
    public async Task Diff_ReportsEachKindOfChange_WithItsPatch(Kind kind, DiffFileStatus status, string path, string? oldPath, string counts)
    {
        var repo = NewRepo("test:\n\ttrue\n");
        TestHost.Git(repo, "checkout", "-q", "-b", "work");
        // docs is created in every case but only the rename puts a file in it, and git does not
        // track an empty folder, so the other cases see no change from it.
        Directory.CreateDirectory(Path.Combine(repo, "docs"));
        switch (kind)
        {
            case Kind.Added: File.WriteAllText(Path.Combine(repo, path), "hello\n"); break;
            case Kind.Deleted: File.Delete(Path.Combine(repo, path)); break;
            case Kind.Renamed: File.Move(Path.Combine(repo, oldPath!), Path.Combine(repo, path)); break;
            case Kind.Binary: File.WriteAllBytes(Path.Combine(repo, path), [0, 1, 2, 0]); break;
        }
        TestHost.Git(repo, "add", "-A");
        TestHost.Git(repo, "commit", "-q", "-m", "change");
        await using var services = TestHost.CoreServices();
        var diffs = services.GetRequiredService<IDiffService>();

        var summary = await diffs.GetSummaryAsync(new DiffRequest(repo, "main"));
        var file = Assert.Single(summary.Files);
        var patch = await diffs.GetFilePatchAsync(summary, file);

        Assert.Equal((status, path, oldPath, 1), (file.Status, file.Path, file.OldPath, summary.CommitsAhead));
        Assert.Equal(counts, file.IsBinary ? "binary" : $"+{file.LinesAdded} -{file.LinesDeleted}");
        var lines = patch.Hunks.SelectMany(h => h.Lines).Select(l => l.Kind).ToList();
        switch (kind)
        {
            case Kind.Added: Assert.Equal([DiffLineKind.Added], lines); break;
            case Kind.Deleted: Assert.Equal([DiffLineKind.Deleted], lines); break;
            case Kind.Renamed: Assert.Empty(lines); break;
            case Kind.Binary: Assert.True(patch.IsBinary); break;
        }
    }

    /// <summary>
    /// Defaults to a Makefile with a passing test target. Returns the project id for worktrees and
    /// checks, plus the repo path for direct git calls.
    /// </summary>
    private static async Task<(Guid ProjectId, string Repo)> OpenRepoAsync(IServiceProvider services, string? makefile = "test:\n\ttrue\n")
    {
        var repo = NewRepo(makefile);
        var workspaces = services.GetRequiredService<IWorkspaceService>();
        var workspace = await workspaces.CreateWorkspaceAsync("Try");
        await workspaces.OpenWorkspaceAsync(workspace.Id);
        return ((await workspaces.AddProjectsAsync(workspace.Id, [repo])).Value!.Results[0].Repo!.Id, repo);
    }
}

/*
 * Drives workspace creation, opening, switching, closing, renaming and repo management through the
 * real UI rendered by bunit, then checks the effects in the workspace service, on disk and in lock
 * files. Each test builds a Ui that renders the dialog, popover and menu-command providers, so a
 * menu message published on the bus opens the same dialogs a user would see. Pick and Click then
 * answer those dialogs by typing paths and pressing buttons by their text, and Until polls for bus
 * work that finishes later. A few tests go straight to lower pieces: lock files, the storage
 * version stamp, startup arguments and the MCP tool server.
 */
using System.Diagnostics;
using System.Text.Json;
using Bunit;
using Bunit.Rendering;
using Cerberus.Components.NativeMenu;
using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Core.Common;
using Cerberus.Core.Persistence;
using Cerberus.Core.Sessions;
using Cerberus.Core.Storage.Services;
using Cerberus.Core.Terminals;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Workspaces.Services;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ModelContextProtocol.Client;
using MudBlazor;
using Mythetech.Framework.Infrastructure.Files;
using Mythetech.Framework.Infrastructure.MessageBus;
using Xunit;

namespace Cerberus.Tests;

/// <summary>Workspace jobs share the one last-opened pointer and the lock folder, so they run alone.</summary>
[CollectionDefinition(nameof(WorkspaceJobsTests), DisableParallelization = true)]
public class WorkspaceJobsCollection;

/// <summary>
/// Joining the collection defined above means xUnit runs these tests one at a time and never
/// alongside another collection.
/// </summary>
[Collection(nameof(WorkspaceJobsTests))]
public class WorkspaceJobsTests
{
    /// <summary>A bunit renderer whose services are the program's own registrations (bunit keeps its renderer,
    /// navigation and JS), with the dialog host and the menu command handler rendered as the layout does.</summary>
    private sealed class Ui : IAsyncDisposable
    {
        /// <summary>
        /// Each Ui gets its own context. The constructor's configure runs against these services
        /// before the first render, so a replacement such as a fake IShowFileService takes effect.
        /// </summary>
        public BunitContext Context { get; } = ProgramTests.ProgramUi();
        public IRenderedComponent<ContainerFragment> Shell { get; }

        /// <summary>
        /// content is placed inside the default shell next to the providers. page replaces the
        /// shell entirely, for tests that render App on its own.
        /// </summary>
        public Ui(RenderFragment? content = null, Action<IServiceCollection>? configure = null, RenderFragment? page = null)
        {
            configure?.Invoke(Context.Services);
            // The whole program (App holds the providers, its layout the command handlers), or one page in the shell.
            Shell = Context.Render(page ?? (b =>
            {
                // The providers are rendered ahead of the content, so dialogs and popovers opened
                // by it have a host on the page.
                b.OpenComponent<MudPopoverProvider>(0);
                b.CloseComponent();
                b.OpenComponent<MudDialogProvider>(1);
                b.CloseComponent();
                b.OpenComponent<MenuCommandProvider>(2);
                b.CloseComponent();
                b.AddContent(3, content);
            }));
        }

        public T Get<T>() where T : notnull => Context.Services.GetRequiredService<T>();

        public IWorkspaceService Workspaces => Get<IWorkspaceService>();

        /// <summary>
        /// Tests that must answer a dialog before the handler can finish keep this task and await
        /// it after clicking; the others await it at once.
        /// </summary>
        public Task Publish<T>(T message) => Get<IMessageBus>().PublishAsync(message);

        /// <summary>Types paths into the folder picker and presses Open.</summary>
        public void Pick(params string[] paths)
        {
            // Waits for the prompt first, because the picker appears only after a render. One path
            // goes into the single-line input. Several paths go into the textarea joined by
            // newlines, so two paths a and b become "a\nb".
            Shell.WaitForAssertion(() => Shell.Find(".mt-path-prompt"));
            Shell.Find(".mt-path-prompt " + (paths.Length > 1 ? "textarea" : "input")).Input(string.Join('\n', paths));
            Click("Open");
        }

        /// <summary>
        /// First throws while no button has exactly this trimmed text, which keeps WaitForAssertion
        /// retrying until one appears. When several match, the first in the markup is clicked.
        /// </summary>
        public void Click(string text) => Shell.WaitForAssertion(() =>
            Shell.FindAll("button").First(b => b.TextContent.Trim() == text).Click());

        public ValueTask DisposeAsync() => Context.DisposeAsync();
    }

    /// <summary>Waits for work the UI started on the bus to finish.</summary>
    private static async Task Until(Func<bool> done)
    {
        // Polls up to 100 times at 100 ms, about ten seconds in all, then asserts once more, so a
        // timeout fails as an assert instead of hanging.
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    /// <summary>
    /// A folder with no git repository, placed under the test home so it is removed with the run's
    /// own files.
    /// </summary>
    private static string PlainFolder() =>
        Directory.CreateDirectory(Path.Combine(TestHost.Home, "plain-" + Guid.NewGuid().ToString("N")[..6])).FullName;

    /// <summary>
    /// Builds the lock path the tests inspect: a locks folder under the app data directory, with
    /// one file per workspace named by its dashless GUID. The tests compare its text with a process
    /// id.
    /// </summary>
    private static string LockFile(Guid workspaceId) =>
        Path.Combine(CerberusDatabase.AppDataDirectory, "locks", workspaceId.ToString("N"));

    /// <summary>
    /// Three Ui instances share one database. The first makes Last the most recently opened
    /// workspace. The second renders the whole App, restores Last and lands on the dashboard. The
    /// third is given a --workspace argument naming Other, which is opened instead.
    /// </summary>
    [Fact]
    public async Task Start_RestoresTheLastWorkspace_OrOpensTheOneNamedByWorkspaceArgument()
    {
        Guid last, other;
        await using (var first = new Ui())
        {
            last = (await first.Workspaces.CreateWorkspaceAsync("Last")).Id;
            other = (await first.Workspaces.CreateWorkspaceAsync("Other")).Id;
            Assert.True((await first.Workspaces.OpenWorkspaceAsync(last)).IsSuccess);
        }

        await using (var restarted = new Ui(page: b => { b.OpenComponent<App>(0); b.CloseComponent(); }))
        {
            await Until(() => restarted.Workspaces.CurrentWorkspace?.Id == last);
            Assert.EndsWith("/dashboard", restarted.Get<NavigationManager>().Uri);
        }

        // StartupWorkspace is registered before the render, so App sees the parsed arguments when
        // it starts.
        await using var second = new Ui(page: b => { b.OpenComponent<App>(0); b.CloseComponent(); },
            configure: s => s.AddSingleton(StartupWorkspace.Parse(["Cerberus", "--workspace", other.ToString()])));
        await Until(() => second.Workspaces.CurrentWorkspace?.Id == other);
    }

    /// <summary>
    /// Only a --workspace flag followed by a GUID names a workspace. A later valid pair still
    /// counts after an invalid one, so "--workspace nope --workspace {id}" yields id. A bare flag,
    /// a non-GUID value, or a GUID with no flag names none.
    /// </summary>
    [Theory]
    [InlineData("--urls x --workspace {0}", true)]
    [InlineData("--workspace nope --workspace {0}", true)]
    [InlineData("--workspace", false)]
    [InlineData("--workspace nope", false)]
    [InlineData("{0}", false)]
    public void WorkspaceArgument_NeedsTheFlagFollowedByAnId(string args, bool named)
    {
        var id = Guid.NewGuid();
        // Splitting on spaces turns the pattern into an argument array, so "{0}" alone becomes a
        // single GUID with no flag.
        var startup = StartupWorkspace.Parse(string.Format(args, id).Split(' '));
        Assert.Equal(named ? id : null, startup.WorkspaceId);
    }

    /// <summary>
    /// The workspace is created after the page renders, yet it must appear in the list dialog. Each
    /// dialog is cancelled before the next button is pressed.
    /// </summary>
    [Fact]
    public async Task WelcomePage_ButtonsOpenNewWorkspaceFolderPickerAndWorkspaceList()
    {
        await using var ui = new Ui(b => { b.OpenComponent<Cerberus.Components.Pages.Index>(0); b.CloseComponent(); });
        await ui.Workspaces.CreateWorkspaceAsync("Listed");

        ui.Click("New Workspace");
        ui.Shell.WaitForAssertion(() => Assert.Contains("Workspace Name", ui.Shell.Markup));
        ui.Click("Cancel");
        ui.Click("Open Folder");
        ui.Shell.WaitForAssertion(() => ui.Shell.Find(".mt-path-prompt"));
        ui.Click("Cancel");
        ui.Click("Open Workspace...");
        ui.Shell.WaitForAssertion(() => Assert.Contains("Listed", ui.Shell.Find(".mud-dialog").TextContent));
    }

    /// <summary>
    /// The bus message opens the name dialog. The folder picker then takes a repo and a plain
    /// folder, and Initialize answers the git-init question for the plain one. Projects keep the
    /// picked order, and the plain folder gains a .git folder.
    /// </summary>
    [Fact]
    public async Task NewWorkspace_CreatesItWithItsFolders_AndOpensIt()
    {
        await using var ui = new Ui();
        var repo = TestHost.NewRepo("alpha");
        var plain = PlainFolder();

        // Awaited at once, and the name dialog is still on the page afterwards, so the clicks
        // below find it.
        await ui.Publish(new NewWorkspace());
        ui.Shell.WaitForAssertion(() => ui.Shell.Find("input").Input("Web"));
        ui.Click("Select Folders...");
        ui.Pick(repo, plain);
        ui.Click("Create");
        ui.Click("Initialize");

        await Until(() => ui.Workspaces.CurrentWorkspace?.Name == "Web");
        Assert.Equal([repo, plain], ui.Workspaces.CurrentWorkspace!.Projects.Select(p => p.Path));
        Assert.True(Directory.Exists(Path.Combine(plain, ".git")));
    }

    /// <summary>
    /// The folder's own name becomes the workspace name. Adding a subfolder of a repo resolves to
    /// the repo root, so the stored project path is repo, not repo/src.
    /// </summary>
    [Fact]
    public async Task OpenFolder_OffersGitInitForAPlainFolder_AndAddFolderAddsARepo()
    {
        await using var ui = new Ui();
        var plain = PlainFolder();
        var repo = TestHost.NewRepo("beta");

        // Kept as a task and awaited only after the picker and the git-init prompt have been
        // answered.
        var opening = ui.Publish(new OpenFolder());
        ui.Pick(plain);
        ui.Click("Initialize");
        await opening;
        Assert.Equal(Path.GetFileName(plain), ui.Workspaces.CurrentWorkspace?.Name);
        Assert.Equal([plain], ui.Workspaces.CurrentWorkspace!.Projects.Select(p => p.Path));

        var adding = ui.Publish(new AddFolderToWorkspace());
        ui.Pick(Directory.CreateDirectory(Path.Combine(repo, "src")).FullName);
        await adding;
        Assert.Contains(ui.Workspaces.CurrentWorkspace!.Projects, p => p.Path == repo);
    }

    /// <summary>
    /// Cancel on the git-init prompt leaves the folder without .git, no workspace lists the folder,
    /// and none is open.
    /// </summary>
    [Fact]
    public async Task OpenFolder_DecliningGitInit_LeavesTheFolderAndNoWorkspace()
    {
        await using var ui = new Ui();
        var plain = PlainFolder();

        var opening = ui.Publish(new OpenFolder());
        ui.Pick(plain);
        ui.Shell.WaitForAssertion(() => Assert.Contains("is not in a git repository", ui.Shell.Markup));
        ui.Click("Cancel");
        await opening;

        Assert.False(Directory.Exists(Path.Combine(plain, ".git")));
        Assert.DoesNotContain(await ui.Workspaces.GetWorkspacesAsync(), w => w.Projects.Any(p => p.Path == plain));
        Assert.Null(ui.Workspaces.CurrentWorkspace);
    }

    /// <summary>
    /// Clicking a row opens that workspace in this process, whose id is then written into its lock
    /// file. A real second program process is started with its own HOME, and a lock on Held is
    /// taken in that process's name. Opening Held must then fail as OpenElsewhere and leave Chosen
    /// current.
    /// </summary>
    [Fact]
    public async Task OpenWorkspace_SwitchesHere_AndIsRefusedWhileAnotherLiveCerberusHoldsIt()
    {
        await using var ui = new Ui();
        var chosen = await ui.Workspaces.CreateWorkspaceAsync("Chosen " + Guid.NewGuid().ToString("N")[..4]);
        var held = await ui.Workspaces.CreateWorkspaceAsync("Held");

        await ui.Publish(new ChooseWorkspace());
        ui.Shell.WaitForAssertion(() => ui.Shell.FindAll(".open-workspace-row").First(r => r.TextContent.Contains(chosen.Name)).Click());
        await Until(() => ui.Workspaces.CurrentWorkspace?.Id == chosen.Id);
        Assert.Equal(Environment.ProcessId.ToString(), File.ReadAllText(LockFile(chosen.Id)));

        // A second Cerberus process (its own home, so its own database) holds the other workspace.
        var other = Directory.CreateDirectory(Path.Combine(TestHost.Home, "other-" + Guid.NewGuid().ToString("N")[..6])).FullName;
        // Runs the built program from the test output folder. Port 0 in --urls lets the OS pick a
        // free port, so it cannot clash with another listener.
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Cerberus.dll"), "--urls", "http://127.0.0.1:0" }) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = other;
        start.Environment["CERBERUS_HOME"] = Path.Combine(other, ".cerberus");
        using var second = Process.Start(start)!;
        try
        {
            // The lock is written here directly, in the shared locks folder, with the second
            // process's id as owner and ProcessLiveness.IsRunningCerberus as the liveness check.
            Assert.True(new WorkspaceLocks(Path.GetDirectoryName(LockFile(held.Id))!, second.Id, ProcessLiveness.IsRunningCerberus).TryAcquire(held.Id));

            var refused = await ui.Workspaces.OpenWorkspaceAsync(held.Id);
            Assert.Equal(ErrorKind.OpenElsewhere, refused.ErrorKind);
            Assert.Equal(chosen.Id, ui.Workspaces.CurrentWorkspace!.Id);
            Assert.True(ui.Get<Cerberus.Components.Workspaces.IWorkspaceWindows>().TryActivateOwner(held.Id));
        }
        finally
        {
            // Killing and waiting in finally ensures the process never outlives the test, even
            // when an assert above throws. Once it has exited, the id in Held's lock names no
            // running process.
            second.Kill();
            await second.WaitForExitAsync();
        }

        // Its owner gone, the lock is stale: switching takes it and lets go of the one left.
        Assert.True((await ui.Workspaces.OpenWorkspaceAsync(held.Id)).IsSuccess);
        // Switching rewrote Held's lock with this process id and deleted the lock of Chosen, the
        // workspace left behind.
        Assert.Equal(Environment.ProcessId.ToString(), File.ReadAllText(LockFile(held.Id)));
        Assert.False(File.Exists(LockFile(chosen.Id)));
    }

    /// <summary>
    /// The WorkspaceMenu is rendered on its own with parameters, so it shows the new name only once
    /// it is rendered again with the service's current name.
    /// </summary>
    [Fact]
    public async Task RenameWorkspace_FromTheWorkspacePage_HeaderAndStatusBarFollow()
    {
        await using var ui = new Ui(b =>
        {
            b.OpenComponent<Cerberus.Components.Pages.WorkspacePage>(0);
            b.CloseComponent();
        });
        var workspace = await ui.Workspaces.CreateWorkspaceAsync("Before");
        await ui.Workspaces.OpenWorkspaceAsync(workspace.Id);
        var statusBar = ui.Context.Render<Cerberus.Components.Shell.WorkspaceMenu>(p => p
            .Add(m => m.HasOpenWorkspace, true).Add(m => m.WorkspaceName, ui.Workspaces.CurrentWorkspace!.Name));

        // The rename button opens a dialog whose input takes the new name.
        ui.Shell.WaitForAssertion(() => ui.Shell.Find(".workspace-rename button").Click());
        ui.Shell.WaitForAssertion(() => ui.Shell.Find(".mud-dialog input").Input("After"));
        ui.Click("Rename");

        ui.Shell.WaitForAssertion(() => Assert.Contains("After", ui.Shell.Find(".workspace-page").TextContent));
        Assert.Equal("After", (await ui.Workspaces.GetWorkspacesAsync()).Single(w => w.Id == workspace.Id).Name);
        statusBar.Render(p => p.Add(m => m.WorkspaceName, ui.Workspaces.CurrentWorkspace!.Name));
        Assert.Contains("Workspace: After", statusBar.Markup);
    }

    [Fact]
    public async Task CloseWorkspace_GoesBackToWelcome_ReleasingItsLock()
    {
        await using var ui = new Ui();
        var workspace = await ui.Workspaces.CreateWorkspaceAsync("Closing");
        await ui.Workspaces.OpenWorkspaceAsync(workspace.Id);
        Assert.True(File.Exists(LockFile(workspace.Id)));

        await ui.Publish(new CloseWorkspace());

        Assert.Null(ui.Workspaces.CurrentWorkspace);
        Assert.False(File.Exists(LockFile(workspace.Id)));
        Assert.Equal("http://localhost/", ui.Get<NavigationManager>().Uri);
    }

    /// <summary>
    /// A Running agent session in the open workspace makes both closing and switching return InUse,
    /// and the workspace stays open. Saving the same session as Completed lifts the block, so the
    /// stored state is read on each attempt.
    /// </summary>
    [Fact]
    public async Task LiveAgents_BlockClosingAndSwitching_UntilTheyStop()
    {
        await using var ui = new Ui();
        var busy = await ui.Workspaces.CreateWorkspaceAsync("Busy");
        var next = await ui.Workspaces.CreateWorkspaceAsync("Next");
        await ui.Workspaces.OpenWorkspaceAsync(busy.Id);
        var agents = ui.Get<IAgentSessionRepository>();
        var agent = new AgentSession { WorkspaceId = busy.Id, Name = "worker", State = SessionState.Running };
        await agents.UpsertAsync(agent);

        Assert.Equal(ErrorKind.InUse, (await ui.Workspaces.CloseWorkspaceAsync()).ErrorKind);
        Assert.Equal(ErrorKind.InUse, (await ui.Workspaces.OpenWorkspaceAsync(next.Id)).ErrorKind);
        Assert.Equal(busy.Id, ui.Workspaces.CurrentWorkspace?.Id);

        agent.State = SessionState.Completed;
        await agents.UpsertAsync(agent);
        Assert.True((await ui.Workspaces.CloseWorkspaceAsync()).IsSuccess);
    }

    /// <summary>
    /// Records the folders the page asks to reveal, so the test can assert on them without opening
    /// anything.
    /// </summary>
    private sealed class ShownFolders : IShowFileService
    {
        public List<string> Paths { get; } = [];
        public Task ShowFolderAsync(string path) { Paths.Add(path); return Task.CompletedTask; }
    }

    /// <summary>
    /// beta is moved to a trunk branch so the two rows show different branches. Revealing alpha
    /// must hand exactly its path to the show-file service, and removing beta drops it from the
    /// workspace while its folder stays on disk.
    /// </summary>
    [Fact]
    public async Task WorkspacePage_ListsReposWithBranchAndUsage_RevealsAndRemovesAnUnusedOne()
    {
        var shown = new ShownFolders();
        await using var ui = new Ui(b => { b.OpenComponent<Cerberus.Components.Pages.WorkspacePage>(0); b.CloseComponent(); },
            s => s.AddSingleton<IShowFileService>(shown));
        var (alpha, beta) = (TestHost.NewRepo("alpha"), TestHost.NewRepo("beta"));
        TestHost.Git(beta, "checkout", "-q", "-b", "trunk");
        var workspace = await ui.Workspaces.CreateWorkspaceAsync("Repos");
        await ui.Workspaces.AddProjectsAsync(workspace.Id, [alpha, beta]);
        await ui.Workspaces.OpenWorkspaceAsync(workspace.Id);

        ui.Shell.WaitForAssertion(() => Assert.Equal(2, ui.Shell.FindAll(".workspace-repo").Count));
        var rows = ui.Shell.FindAll(".workspace-repo");
        Assert.Contains("main", rows[0].TextContent);
        Assert.Contains("trunk", rows[1].TextContent);
        // Split with a null separator splits on any whitespace and drops empty entries. "0
        // tasks,\n   0 sessions" therefore becomes "0 tasks, 0 sessions" before it is matched.
        Assert.Contains("0 tasks, 0 sessions, 0 worktrees, no checks", string.Join(' ', rows[0].TextContent.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)));

        rows[0].QuerySelector(".repo-open button")!.Click();
        Assert.Equal([alpha], shown.Paths);
        // Rows are looked up again here, after the first click has run and the page may have
        // re-rendered.
        ui.Shell.FindAll(".workspace-repo")[1].QuerySelector(".repo-remove button")!.Click();
        ui.Shell.WaitForAssertion(() => Assert.Single(ui.Shell.FindAll(".workspace-repo")));
        Assert.Equal([alpha], ui.Workspaces.CurrentWorkspace!.Projects.Select(p => p.Path));
        Assert.True(Directory.Exists(beta));
    }

    /// <summary>
    /// Each case records one kind of use of the repo: a task targeting it, a session including it,
    /// or a worktree made from it. Removal must then return InUse and keep the single project.
    /// </summary>
    [Theory]
    [InlineData("task")]
    [InlineData("session")]
    [InlineData("worktree")]
    public async Task RemovingARepo_IsRefusedWhileSomethingUsesIt(string user)
    {
        await using var ui = new Ui();
        var workspace = await ui.Workspaces.CreateWorkspaceAsync("Used");
        // Results[0].Repo carries the stored project, whose Id the records below point to.
        var repo = (await ui.Workspaces.AddProjectsAsync(workspace.Id, [TestHost.NewRepo("used")])).Value!.Results[0].Repo!;
        await ui.Workspaces.OpenWorkspaceAsync(workspace.Id);
        if (user == "task")
            await ui.Get<ITaskRepository>().UpsertAsync(new Cerberus.Core.Tasks.CerberusTask { WorkspaceId = workspace.Id, Title = "t", TargetProjectId = repo.Id });
        if (user == "session")
            await ui.Get<ISessionRepository>().UpsertAsync(new Session { WorkspaceId = workspace.Id, Repos = [new SessionRepo { ProjectId = repo.Id, BaseBranch = "main" }] });
        if (user == "worktree")
            await ui.Get<IWorktreeRepository>().UpsertAsync(new Worktree { WorkspaceId = workspace.Id, ProjectId = repo.Id });

        var result = await ui.Workspaces.RemoveProjectAsync(repo.Id);

        Assert.Equal(ErrorKind.InUse, result.ErrorKind);
        Assert.Single(ui.Workspaces.CurrentWorkspace!.Projects);
    }

    /// <summary>
    /// The locks object acts as process 1 and treats only 2 as live. A lock file holding 1 (its
    /// own), 3 (not live) or x (not a number) is taken over and rewritten to 1. Only 2 refuses, and
    /// GetOwner then reports 2. Release deletes the file only when this process holds it, so after
    /// a refusal the file remains.
    /// </summary>
    [Theory]
    [InlineData("none", true)]
    [InlineData("mine", true)]
    [InlineData("live", false)]
    [InlineData("dead", true)]
    [InlineData("garbage", true)]
    public void WorkspaceLock_IsRefusedOnlyWhileAnotherLiveProcessHoldsIt(string holder, bool acquired)
    {
        var dir = Path.Combine(TestHost.Home, "locks-" + Guid.NewGuid().ToString("N")[..6]);
        var id = Guid.NewGuid();
        var file = Path.Combine(dir, id.ToString("N"));
        Directory.CreateDirectory(dir);
        if (holder != "none")
            File.WriteAllText(file, holder switch { "mine" => "1", "live" => "2", "dead" => "3", _ => "x" });
        var locks = new WorkspaceLocks(dir, 1, pid => pid == 2);

        Assert.Equal(acquired, locks.TryAcquire(id));
        Assert.Equal(acquired ? null : 2, locks.GetOwner(id));
        Assert.Equal(acquired ? "1" : "2", File.ReadAllText(file));
        locks.Release(id);
        Assert.Equal(!acquired, File.Exists(file));
    }

    /// <summary>
    /// The database file is written directly with LiteDB, with a version stamp and one task row. A
    /// stamp of 1 is older than this version, so the gate deletes the cached rows and writes
    /// CurrentVersion. A stamp of 3 is left as it is, along with the row.
    /// </summary>
    [Theory]
    [InlineData("1", true)]
    [InlineData("3", false)]
    public async Task StorageStamp_ClearsTheCachedRowsOnlyWhenOlderThanThisVersion(string stamp, bool cleared)
    {
        var path = Path.Combine(TestHost.Home, "storage-" + Guid.NewGuid().ToString("N")[..6] + ".db");
        // Disposing this database before the gate runs closes the file, so the gate can open it.
        using (var db = new LiteDB.LiteDatabase(path))
        {
            db.GetCollection("AppSettings").Upsert(new LiteDB.BsonDocument { ["_id"] = "StorageVersion", ["Value"] = stamp });
            db.GetCollection("Tasks").Insert(new LiteDB.BsonDocument { ["Title"] = "Written by this or a newer version" });
        }

        await new StorageVersionGate(NullLogger<StorageVersionGate>.Instance, path).EnsureCurrentAsync();

        using var after = new LiteDB.LiteDatabase(path);
        Assert.Equal(cleared ? 0 : 1, after.GetCollection("Tasks").Count());
        Assert.Equal(cleared ? StorageVersionGate.CurrentVersion.ToString() : stamp,
            after.GetCollection("AppSettings").FindById("StorageVersion")["Value"].AsString);
    }

    /// <summary>
    /// Builds the whole program, starts its tool server and talks to it as an MCP client over HTTP
    /// on the loopback address. Each path gets its own status, in the order given. On a second
    /// call, repos lists every repo in the workspace in the order it was added. An unknown
    /// workspace id comes back as a tool error carrying a code.
    /// </summary>
    [Fact]
    public async Task McpTools_CreateWorkspaceAndAddRepos_AnswerPerPath_OverTheProgramsToolServer()
    {
        var (_, app) = ProgramTests.BuildProgram();
        // await using on the discard disposes the app at the end of the test, after the client
        // declared below, because disposal runs in reverse order.
        await using var _ = app;
        var endpoint = await app.Services.GetRequiredService<ICerberusToolServer>().EnsureRunningAsync();
        Assert.Equal("127.0.0.1", endpoint.Host);
        await using var client = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions { Endpoint = endpoint }));
        var (repo, plain, later) = (TestHost.NewRepo("tool"), PlainFolder(), TestHost.NewRepo("later"));

        async Task<(bool IsError, JsonElement Json)> Call(string tool, Dictionary<string, object?> args)
        {
            var result = await client.CallToolAsync(tool, args);
            // Each tool answers with one text block holding JSON. IsError is a nullable bool, so
            // only true counts as an error.
            var text = ((ModelContextProtocol.Protocol.TextContentBlock)result.Content[0]).Text;
            return (result.IsError == true, JsonDocument.Parse(text).RootElement);
        }

        var created = await Call("create_workspace", new() { ["name"] = "From Claude", ["paths"] = new[] { repo, plain } });
        Assert.False(created.IsError);
        Assert.Equal(["Added", "NotGitRepository"], created.Json.GetProperty("paths").EnumerateArray().Select(p => p.GetProperty("status").GetString()));
        var workspaceId = created.Json.GetProperty("workspaceId").GetString();

        var added = await Call("add_repos", new() { ["workspaceId"] = workspaceId, ["paths"] = new[] { later, repo } });
        Assert.Equal(["Added", "AlreadyInWorkspace"], added.Json.GetProperty("paths").EnumerateArray().Select(p => p.GetProperty("status").GetString()));
        Assert.Equal([repo, later], added.Json.GetProperty("repos").EnumerateArray().Select(r => r.GetProperty("path").GetString()));

        var unknown = await Call("add_repos", new() { ["workspaceId"] = Guid.NewGuid().ToString(), ["paths"] = new[] { later } });
        Assert.True(unknown.IsError);
        Assert.Equal("workspace_not_found", unknown.Json.GetProperty("error").GetString());
    }
}

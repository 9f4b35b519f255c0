/*
 * UI and rule tests for plans and tasks. They drive the program's real services and components
 * through bunit against two fresh git repos and a planning terminal that runs the claude command.
 * A test opens a Ui, which registers a private storage root, creates and opens a workspace, and
 * renders the dialog hosts beside a Stage that holds the page. It then acts as a person would,
 * through menu ids, button clicks and component callbacks run on the renderer's dispatcher. It
 * checks files, services, terminal scrollback and the URL, polling because saving, watching and
 * terminals finish in the background. The last three theories call the services directly to pin
 * down the refusal rules.
 */
using Bunit;
using Bunit.Rendering;
using Cerberus.Components.Create;
using Cerberus.Components.Dialogs;
using Cerberus.Components.NativeMenu;
using Cerberus.Components.Pages;
using Cerberus.Components.Shared;
using Cerberus.Components.Tasks;
using Cerberus.Components.Terminals;
using Cerberus.Core.Plans;
using Cerberus.Core.Runs.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Storage;
using Cerberus.Core.Tasks;
using Cerberus.Core.Terminals;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.MessageBus;
using Xunit;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Tests;

public class PlanTaskTests
{
    /// <summary>
    /// Runs once, before the first test of the class, so every test here needs claude on the PATH;
    /// if no PATH directory holds it, First throws and the type initializer fails every test in the
    /// class.
    /// </summary>
    static PlanTaskTests()
    {
        // The planning terminal runs claude through the login shell, which finds it on the PATH the
        // user's profile sets; and claude needs a login.
        var bin = Environment.GetEnvironmentVariable("PATH")!.Split(':').First(d => File.Exists(Path.Combine(d, "claude")));
        // The profile sits under the test home, so the login shell started by the planning
        // terminal reads this line rather than the real user's.
        var profile = Path.Combine(TestHost.Home, ".profile");
        // Locking on TestHost's type keeps two initializers from both finding the line missing and
        // appending it twice; the Contains check also keeps reruns from adding duplicates.
        lock (typeof(TestHost))
            if (!File.Exists(profile) || !File.ReadAllText(profile).Contains(bin))
                File.AppendAllText(profile, $"export PATH={bin}:$PATH\n");
        // Blocks until the login command exits; its output is redirected so it stays out of the
        // test log.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Path.Combine(bin, "claude"), "auth login") { RedirectStandardOutput = true })!.WaitForExit();
    }

    /// <summary>
    /// A composite format: {0} and {1} become the alpha and beta repo names. Task 3 has no Repo
    /// line, so the repo-chooser dialog decides it. Task 2's "urgent" priority is stored as Normal,
    /// and its empty Tags line gives no tags.
    /// </summary>
    private const string Breakdown = """
        ## Overview

        Say hello.

        ## Task Breakdown

        ### Task 1: Add greeting module
        **Priority:** high
        **Tags:** core, api
        **Repo:** {0}
        **Description:**
        Write greet.py.

        ### Task 2: Add greeting docs
        **Priority:** urgent
        **Tags:**
        **Repo:** {1}
        **Description:**
        Document it.

        ### Task 3: Wire greeting into CLI
        **Priority:** low
        **Tags:** cli
        **Depends on:** Task 1
        **Description:**
        Call greet from main.py.
        """;

    /// <summary>The program's registrations in a bunit renderer, a workspace of two fresh repos open, and the
    /// dialog host rendered as the layout does.</summary>
    private sealed class Ui : IAsyncDisposable
    {
        /// <summary>
        /// A fresh context per Ui, so no registrations or rendered state carry over between tests.
        /// </summary>
        public BunitContext Context { get; } = ProgramTests.ProgramUi();

        // A storage root of its own, so the planning MCP config (one file a process under the root) is not
        // the one that another test class's disposed services delete.
        private Ui() => Context.Services.AddSingleton(new StorageOptions { Root = Path.Combine(TestHost.Home, "plan-tests", Guid.NewGuid().ToString("N")) });
        /// <summary>
        /// Set by OpenAsync; the null! holds only until then, so these members are read only
        /// through a Ui it returned.
        /// </summary>
        public IRenderedComponent<ContainerFragment> Shell { get; private set; } = null!;
        public Workspace Workspace { get; private set; } = null!;
        /// <summary>
        /// Alpha and Beta rely on the projects keeping the order they were added in OpenAsync.
        /// </summary>
        public WorkspaceProject Alpha => Workspace.Projects[0];
        public WorkspaceProject Beta => Workspace.Projects[1];

        /// <summary>
        /// The uri, when given, is applied before the first render, so the page sees it on its
        /// first pass; page is the Stage's starting content and may be null.
        /// </summary>
        public static async Task<Ui> OpenAsync(string? uri = null, RenderFragment? page = null)
        {
            // The constructor registers the storage root first, so every service resolved below
            // uses it.
            var ui = new Ui();
            var workspaces = ui.Get<IWorkspaceService>();
            var created = await workspaces.CreateWorkspaceAsync("Try");
            await workspaces.AddProjectsAsync(created.Id, [TestHost.NewRepo("alpha"), TestHost.NewRepo("beta")]);
            // Value! assumes opening succeeds; a failed open throws here.
            ui.Workspace = (await workspaces.OpenWorkspaceAsync(created.Id)).Value!;
            if (uri is not null) ui.Nav.NavigateTo(uri);
            ui.Shell = ui.Context.Render(b =>
            {
                // The popover and dialog providers come first, as in the layout, so dialogs and
                // menus opened by the page have a host to render into.
                b.OpenComponent<MudPopoverProvider>(0);
                b.CloseComponent();
                b.OpenComponent<MudDialogProvider>(1);
                b.CloseComponent();
                b.OpenComponent<Stage>(2);
                b.AddComponentParameter(3, nameof(Stage.Page), page);
                // Keeps the Stage instance so Show can swap the page without rendering the shell
                // again.
                b.AddComponentReferenceCapture(4, stage => ui._stage = (Stage)stage);
                b.CloseComponent();
            });
            return ui;
        }

        /// <summary>
        /// Assigned by the reference capture during the first render, so Show works only after
        /// OpenAsync has rendered.
        /// </summary>
        private Stage _stage = null!;

        /// <summary>Shows another page in the shell, as the router does.</summary>
        public Task Show(RenderFragment page) => Shell.InvokeAsync(() => _stage.Show(page));

        /// <summary>
        /// Throws if the type is not registered rather than returning null.
        /// </summary>
        public T Get<T>() where T : notnull => Context.Services.GetRequiredService<T>();
        public NavigationManager Nav => Get<NavigationManager>();
        /// <summary>
        /// The plans folder belongs to the open workspace, so a plan's file path can be checked
        /// against it.
        /// </summary>
        public string PlansFolder => Get<StoragePaths>().PlansFolder(Workspace);

        /// <summary>Clicks the last button with the text, on the page or in an open dialog.</summary>
        public void Click(string text) => Shell.WaitForAssertion(() =>
            Shell.FindAll("button").Concat(Shell.FindComponents<MudDialogContainer>().SelectMany(d => d.FindAll("button")))
                .Last(b => b.TextContent.Trim() == text).Click(), TimeSpan.FromSeconds(10));

        /// <summary>
        /// Waits with bunit's default timeout for the editor to render, then returns it; a lookup
        /// that keeps failing ends the test.
        /// </summary>
        public IRenderedComponent<MarkdownDocumentEditor> Editor()
        {
            Shell.WaitForAssertion(() => Shell.FindComponent<MarkdownDocumentEditor>());
            return Shell.FindComponent<MarkdownDocumentEditor>();
        }

        /// <summary>
        /// Goes through the dispatcher that handles native menu clicks, so the command runs as if
        /// chosen from the menu bar.
        /// </summary>
        public Task Menu(string itemId) => Get<INativeMenuCommandDispatcher>().HandleMenuItemClickAsync(itemId);

        /// <summary>
        /// Runs the change on the renderer's dispatcher, as a user event would, so callbacks may
        /// render and set state without a threading error.
        /// </summary>
        public Task Set<T>(IRenderedComponent<T> field, Func<T, Task> change) where T : IComponent =>
            Shell.InvokeAsync(() => change(field.Instance));

        /// <summary>
        /// Each task gets the description "Do " plus its title and targets the given repo.
        /// </summary>
        public Task<CerberusTask> Task(string title, WorkspaceProject repo) =>
            Get<ITaskService>().CreateTaskAsync(new CreateTaskRequest(title, "Do " + title, repo.Id));

        /// <summary>What the hosted terminal under the key has shown, once it shows <paramref name="expected"/>.</summary>
        public async Task<string> Screen(string key, string expected)
        {
            // Starts empty so the loop runs at least once; the text kept is the latest scrollback
            // read.
            var text = "";
            // At most 150 polls of 100 ms, about 15 seconds, before the final assert fails.
            for (var i = 0; i < 150 && !text.Contains(expected); i++)
            {
                await System.Threading.Tasks.Task.Delay(100);
                // A fresh attachment on each poll, disposed at the end of the iteration; a key
                // with no terminal yet leaves the previous text unchanged.
                using var attachment = Get<ITerminalHost>().Find(key)?.Attach();
                text = attachment?.Scrollback ?? text;
            }
            // Fails with the last scrollback read when the expected text never appeared; otherwise
            // the whole screen is returned for further checks.
            Assert.Contains(expected, text);
            return text;
        }

        public ValueTask DisposeAsync() => Context.DisposeAsync();
    }

    /// <summary>Where the shell shows its page.</summary>
    private sealed class Stage : ComponentBase
    {
        [Parameter] public RenderFragment? Page { get; set; }

        /// <summary>
        /// Setting the property directly and calling StateHasChanged re-renders only the Stage; the
        /// new page keeps the components and services already in the shell.
        /// </summary>
        public void Show(RenderFragment page)
        {
            Page = page;
            StateHasChanged();
        }

        /// <summary>
        /// Renders nothing but the current page fragment; a null Page renders nothing.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder) => builder.AddContent(0, Page);
    }

    /// <summary>
    /// PlanId is passed by name, and only when given, so the page renders without that parameter
    /// otherwise.
    /// </summary>
    private static RenderFragment Page<T>(Guid? planId = null) where T : IComponent => b =>
    {
        b.OpenComponent<T>(0);
        if (planId is not null) b.AddComponentParameter(1, "PlanId", planId);
        b.CloseComponent();
    };

    /// <summary>
    /// Polls up to 100 times at 100 ms, about 10 seconds, then asserts once more. The condition
    /// runs again on that last check, so any assignment it makes inside is repeated.
    /// </summary>
    private static async Task Until(Func<Task<bool>> done)
    {
        for (var i = 0; i < 100 && !await done(); i++) await Task.Delay(100);
        Assert.True(await done());
    }

    /// <summary>File ▸ New Plan's page: a title, Start Planning; returns the plan written.</summary>
    private static async Task<CerberusPlan> StartPlanAsync(Ui ui, string title)
    {
        // The form offers the open workspace once the workspace list has loaded.
        ui.Shell.WaitForAssertion(() => Assert.Equal(ui.Workspace.Id, ui.Shell.FindComponent<Cerberus.Components.Plans.PlanWorkspacePicker>().Instance.Value), TimeSpan.FromSeconds(10));
        // Sets the title through the field's ValueChanged callback, as typing does, so the page's
        // binding updates.
        await ui.Set(ui.Shell.FindComponent<MtTextField<string>>(), f => f.ValueChanged.InvokeAsync(title));
        ui.Click("Start Planning");
        CerberusPlan? plan = null;
        // Waits until the plan has been written and its terminal registered. The && keeps plan.Id
        // from being read while no plan with the title exists, and plan holds the last match
        // found.
        await Until(async () => (plan = (await ui.Get<IPlanService>().LoadPlansAsync()).FirstOrDefault(p => p.Title == title)) is not null
                                && ui.Get<ITerminalHost>().Find(TerminalKeys.Plan(plan.Id)) is not null);
        return plan!;
    }

    [Fact]
    public async Task NewPlan_WritesThePlanFileAndStartsClaudeBesideTheEditorWithThePlanningPromptAndTools()
    {
        await using var ui = await Ui.OpenAsync("/plans/new", Page<Plans>());

        var plan = await StartPlanAsync(ui, "Greeting feature");

        // The file name is the title in lower case with the space as a hyphen: "Greeting feature"
        // gives greeting-feature.md.
        Assert.Equal(Path.Combine(ui.PlansFolder, "greeting-feature.md"), plan.FilePath);
        var text = await File.ReadAllTextAsync(plan.FilePath);
        // ReplaceLineEndings lets the front-matter check pass whether the file was written with \n
        // or \r\n line endings.
        Assert.StartsWith("---\nid: " + plan.Id, text.ReplaceLineEndings("\n"));
        Assert.Contains("## Task Breakdown", text);
        // The screen text is what the planning terminal shows once claude has taken the starting
        // prompt; the lines checked below come from the same scrollback.
        var screen = await ui.Screen(TerminalKeys.Plan(plan.Id), "Noted: Start the planning session.");
        Assert.Contains("session " + plan.PlanningConversationId, screen);
        Assert.Matches(@"instructions: .*preprompts/\d+/plan-", screen);
        // The tools line shows an MCP server on loopback at a port chosen at run time.
        Assert.Matches(@"tools: cerberus at http://127\.0\.0\.1:\d+/mcp", screen);
        Assert.EndsWith("/plans/" + plan.Id, ui.Nav.Uri);
    }

    [Fact]
    public async Task ReopenedPlan_ResumesTheSameConversation()
    {
        await using var ui = await Ui.OpenAsync("/plans/new", Page<Plans>());
        var plan = await StartPlanAsync(ui, "Resumable");
        var key = TerminalKeys.Plan(plan.Id);
        // The trailing \r is the Enter key to the terminal, so the line is sent as a message.
        await ui.Get<ITerminalHost>().Find(key)!.WriteAsync("keep this\r");
        await ui.Screen(key, "Noted: keep this");
        // Stopping the terminal leaves the plan and its conversation, so Resume has a session to
        // continue under the same key.
        await ui.Get<ITerminalHost>().StopAsync(key);

        await ui.Show(Page<Plans>(plan.Id));
        ui.Click("Resume Planning");

        var screen = await ui.Screen(key, "resumed:");
        Assert.Contains($"session {plan.PlanningConversationId}", screen);
        // Two earlier messages: the starting prompt and "keep this".
        Assert.Contains("resumed: 2 earlier message(s)", screen);
    }

    [Fact]
    public async Task PlanDocument_SavesReloadsTogglesAndFollowsChangesOnDisk()
    {
        await using var ui = await Ui.OpenAsync();
        // Created through the service rather than the page, so no planning terminal is started.
        var plan = await ui.Get<IPlanService>().CreatePlanAsync(new CreatePlanRequest("Doc", "## Overview\n"));
        await ui.Show(Page<Plans>(plan.Id));
        var editor = ui.Editor();
        // The inner markdown source component; setting its value stands in for typing in the
        // editor.
        var source = ui.Shell.FindComponent<PSC.Blazor.Components.MarkdownEditor.MarkdownEditor>();
        await ui.Shell.WaitForStateAsync(() => editor.Instance.Content.Contains("## Overview"));

        await ui.Set(source, e => e.ValueChanged.InvokeAsync(editor.Instance.Content + "Edited here.\n"));
        // The unsaved marker appears once the source differs from what was last read from disk.
        Assert.Contains("Unsaved", ui.Shell.Markup);
        await ui.Menu("file.save");
        Assert.EndsWith("Edited here.\n", await File.ReadAllTextAsync(plan.FilePath));

        // These unsaved edits are discarded by the reload, which restores the content last saved.
        await ui.Set(source, e => e.ValueChanged.InvokeAsync("scratch"));
        await ui.Menu("file.reload");
        Assert.EndsWith("Edited here.\n", editor.Instance.Content);

        // A write by another process; the editor follows it within 5 seconds without a save or
        // reload.
        await File.AppendAllTextAsync(plan.FilePath, "Written by Claude.\n");
        await ui.Shell.WaitForStateAsync(() => editor.Instance.Content.EndsWith("Written by Claude.\n"), TimeSpan.FromSeconds(5));

        // The starting view mode is read first, so the check holds whichever mode the shared view
        // state starts in: the source is hidden only after switching to rendered.
        var rendered = ui.Get<MarkdownViewState>().Mode == MarkdownViewMode.Rendered;
        await ui.Menu("view.renderedMarkdown");
        ui.Shell.WaitForAssertion(() => Assert.Equal(!rendered, ui.Shell.FindAll(".editor-source-hidden").Count == 1));
    }

    [Fact]
    public async Task Document_MovedToAFileNotWrittenYet_StartsEmptyAndSavesNothingOfTheLastOne()
    {
        await using var ui = await Ui.OpenAsync();
        var plan = await ui.Get<IPlanService>().CreatePlanAsync(new CreatePlanRequest("Doc", "## Overview\n"));
        var fresh = Path.Combine(ui.PlansFolder, "not-written-yet.md");
        // The same component type at the same position, so a later Show keeps the instance and
        // only changes FilePath.
        RenderFragment Document(string path) => b =>
        {
            b.OpenComponent<MarkdownDocumentEditor>(0);
            b.AddComponentParameter(1, nameof(MarkdownDocumentEditor.FilePath), path);
            b.CloseComponent();
        };
        await ui.Show(Document(plan.FilePath));
        var editor = ui.Editor();
        await ui.Shell.WaitForStateAsync(() => editor.Instance.Content.Contains("## Overview"));

        await ui.Show(Document(fresh));
        // The instance is reused, which is why the content left over from the first file must be
        // cleared rather than saved.
        Assert.Same(editor.Instance, ui.Editor().Instance);
        Assert.Equal("", editor.Instance.Content);
        // Saving a file that does not exist yet creates it with the empty content, not the first
        // file's text.
        await ui.Set(editor, e => e.SaveAsync());
        Assert.Equal("", await File.ReadAllTextAsync(fresh));
    }

    [Fact]
    public async Task PlansList_DeleteAsksThenStopsTheTerminalAndRemovesTheFile()
    {
        await using var ui = await Ui.OpenAsync("/plans/new", Page<Plans>());
        var plan = await StartPlanAsync(ui, "Short lived");
        // Navigation alone changes the page, since Stage still holds the Plans component.
        ui.Nav.NavigateTo("/plans");
        ui.Shell.WaitForAssertion(() => Assert.Contains("Planning session running", ui.Shell.Markup));
        var drawer = ui.Get<Cerberus.Components.Shell.ShellDataState>();
        // The shell's drawer list updates on its own, so it is polled as well as the page.
        await Until(() => Task.FromResult(drawer.Plans.Any(p => p.Id == plan.Id)));

        ui.Shell.Find("button[aria-label='Delete plan']").Click();
        // The icon button opens a confirmation; nothing is removed until its Delete is clicked.
        ui.Click("Delete");

        await Until(() => Task.FromResult(!File.Exists(plan.FilePath)));
        // Deleting the plan also stops and removes its planning terminal.
        Assert.Null(ui.Get<ITerminalHost>().Find(TerminalKeys.Plan(plan.Id)));
        ui.Shell.WaitForAssertion(() => Assert.Contains("No plans found", ui.Shell.Markup));
        await Until(() => Task.FromResult(drawer.Plans.All(p => p.Id != plan.Id)));
    }

    [Fact]
    public async Task GenerateTasks_AsksForARepoThenMakesLinkedTasksWithTheirDependencyInANewSession()
    {
        await using var ui = await Ui.OpenAsync();
        var plan = await ui.Get<IPlanService>().CreatePlanAsync(new CreatePlanRequest("Greeting", "## Overview\n"));
        await ui.Show(Page<Plans>(plan.Id));
        // Waits for the editor so the page has opened the plan before the file changes beneath it.
        ui.Editor();
        // The breakdown is written after the page opened the plan, as Claude or the editor does.
        await File.WriteAllTextAsync(plan.FilePath, (await File.ReadAllTextAsync(plan.FilePath)).Replace("## Overview\n", string.Format(Breakdown, ui.Alpha.Name, ui.Beta.Name)));

        // Not awaited yet: the command waits on the dialogs it opens, so awaiting it here would
        // hang before they are answered.
        var generating = ui.Menu("file.generateTasks");
        // The first Generate answers the first dialog the command opens; the repo chooser follows,
        // and its own Generate finishes the command.
        ui.Click("Generate");
        ui.Shell.WaitForAssertion(() => Assert.Contains("Tasks without a Repo line go to:", ui.Shell.FindComponent<ChooseRepoDialog>().Markup), TimeSpan.FromSeconds(10));
        ui.Click("Generate");
        await generating;

        // Ordered by creation time, which follows the order of the blocks in the breakdown.
        var tasks = (await ui.Get<ITaskService>().LoadTasksAsync()).OrderBy(t => t.CreatedAt).ToList();
        Assert.Equal(["Add greeting module", "Add greeting docs", "Wire greeting into CLI"], tasks.Select(t => t.Title));
        // Task 3 had no Repo line and went to alpha, the repo the chooser offered.
        Assert.Equal([ui.Alpha.Id, ui.Beta.Id, ui.Alpha.Id], tasks.Select(t => t.TargetProjectId!.Value));
        // "urgent" is read as Normal.
        Assert.Equal([TaskPriority.High, TaskPriority.Normal, TaskPriority.Low], tasks.Select(t => t.Priority));
        Assert.Equal(["core", "api"], tasks[0].Tags);
        // "Task 1" in the breakdown becomes the id of the task made from that block.
        Assert.Equal([tasks[0].Id], tasks[2].DependsOn);
        Assert.All(tasks, t => Assert.True(File.Exists(ui.Get<ITaskService>().GetTaskFilePath(t))));
        Assert.Equal(tasks.Select(t => t.Id), (await ui.Get<IPlanService>().GetPlanAsync(plan.Id))!.GeneratedTaskIds);
        // Exactly one session, named after the plan, takes all the generated tasks, and the app
        // navigates to it.
        var session = Assert.Single(ui.Get<ISessionManager>().GetSessions(), s => s.Name == "Greeting");
        Assert.Equal(tasks.Select(t => t.Id).Order(), session.TaskIds.Order());
        Assert.EndsWith("/sessions/" + session.Id, ui.Nav.Uri);
    }

    [Fact]
    public async Task PlanRequested_OpensANewPlanWithTheSeedFromTheList()
    {
        // The command provider is rendered beside the list so it is there to handle the published
        // request.
        await using var ui = await Ui.OpenAsync("/plans", b =>
        {
            b.OpenComponent<CreateCommandProvider>(0);
            b.CloseComponent();
            b.AddContent(1, Page<Plans>());
        });
        ui.Shell.WaitForAssertion(() => Assert.Contains("No plans found", ui.Shell.Markup));

        // The seed carries the workspace and the instruction; the provider opens the new-plan page
        // with the instruction as the title.
        await ui.Get<IMessageBus>().PublishAsync(new PlanRequested(PlanSeed.FromInstruction(ui.Workspace.Id, "Add a farewell command")));

        ui.Shell.WaitForAssertion(() => Assert.Equal("Add a farewell command", ui.Shell.FindComponent<MtTextField<string>>().Instance.Value));
        Assert.EndsWith("/plans/new", ui.Nav.Uri);
        var plan = await StartPlanAsync(ui, "Add a farewell command");
        // The preprompt file is found by name anywhere under the storage root, and Single fails if
        // there are none or several.
        var preprompt = Directory.GetFiles(ui.Get<StoragePaths>().Root, $"plan-{plan.Id}.md", SearchOption.AllDirectories).Single();
        Assert.EndsWith("Start the planning session for this: Add a farewell command", (await File.ReadAllTextAsync(preprompt)).TrimEnd());
    }

    [Fact]
    public async Task SavePlan_SavesTheEditorAndReturnsToTheList_LeavingClaudeRunning()
    {
        await using var ui = await Ui.OpenAsync("/plans/new", Page<Plans>());
        var plan = await StartPlanAsync(ui, "Finalize me");
        var editor = ui.Editor();
        await ui.Shell.WaitForStateAsync(() => editor.Instance.Content.Contains("## Overview"));
        await ui.Set(ui.Shell.FindComponent<PSC.Blazor.Components.MarkdownEditor.MarkdownEditor>(),
            e => e.ValueChanged.InvokeAsync(editor.Instance.Content + "Decided.\n"));

        // Save Plan writes the edited text and returns to the list; the planning terminal keeps
        // running.
        ui.Click("Save Plan");

        ui.Shell.WaitForAssertion(() => Assert.EndsWith("/plans", ui.Nav.Uri));
        Assert.EndsWith("Decided.\n", await File.ReadAllTextAsync(plan.FilePath));
        Assert.NotNull(ui.Get<ITerminalHost>().Find(TerminalKeys.Plan(plan.Id)));
    }

    [Fact]
    public async Task NewTask_WritesTheTaskFileAndRowAndOpensClaudeInTheRepoWithTheTaskPrompt()
    {
        await using var ui = await Ui.OpenAsync("/tasks", Page<Tasks>());
        // The create query parameter opens the new-task form on the tasks page.
        ui.Nav.NavigateTo("/tasks?create=true");
        ui.Shell.WaitForAssertion(() => ui.Shell.FindComponent<MtTextField<string>>());

        await ui.Set(ui.Shell.FindComponent<MtTextField<string>>(), f => f.ValueChanged.InvokeAsync("Add logging"));
        await ui.Set(ui.Shell.FindComponent<MtSelect<TaskPriority>>(), f => f.ValueChanged.InvokeAsync(TaskPriority.High));
        // The Guid select picks the target repo, here beta.
        await ui.Set(ui.Shell.FindComponent<MtSelect<Guid>>(), f => f.ValueChanged.InvokeAsync(ui.Beta.Id));
        ui.Click("Start Planning");

        CerberusTask? task = null;
        // SingleOrDefault also fails the wait if more than one task appears.
        await Until(async () => (task = (await ui.Get<ITaskService>().LoadTasksAsync()).SingleOrDefault()) is not null);
        Assert.Equal(("Add logging", TaskPriority.High, ui.Beta.Id), (task!.Title, task.Priority, task.TargetProjectId!.Value));
        Assert.Contains("## Implementation Plan", await File.ReadAllTextAsync(ui.Get<ITaskService>().GetTaskFilePath(task)));
        // A task's terminal uses the task key, runs in the target repo's folder, and is given a
        // task-<id>.md instructions file.
        var screen = await ui.Screen(TerminalKeys.Task(task.Id), "Noted: Start the planning session.");
        Assert.Contains("working in " + ui.Beta.Path, screen);
        Assert.Matches($@"instructions: .*task-{task.Id}\.md", screen);
    }

    [Fact]
    public async Task Board_DropOnAColumnChangesTheStatusAndRecordsItInTheHistory()
    {
        await using var ui = await Ui.OpenAsync();
        var task = await ui.Task("Move me", ui.Alpha);
        await ui.Show(Page<Tasks>());
        var board = ui.Shell.FindComponent<MudDropContainer<CerberusTask>>();
        ui.Shell.WaitForAssertion(() => Assert.Contains("Move me", ui.Shell.Markup));

        // Drops the only card into the column named after the InProgress status, at index 0, as
        // the board's drag handler receives it.
        await ui.Set(board, c => c.ItemDropped.InvokeAsync(new MudItemDropInfo<CerberusTask>(board.Instance.Items!.Single(), nameof(TaskStatus.InProgress), 0)));

        Assert.Equal(TaskStatus.InProgress, (await ui.Get<ITaskService>().GetTaskAsync(task.Id))!.Status);
        var change = (await ui.Get<ITaskService>().GetHistoryAsync(task.Id)).Single(h => h.To == TaskStatus.InProgress);
        // The history records the move from Pending, made by a person rather than an agent.
        Assert.Equal((TaskStatus.Pending, TaskActor.Person), (change.From!.Value, change.Actor));

        await ui.Shell.InvokeAsync(() => ui.Shell.FindComponent<Cerberus.Components.Tasks.TaskCard>().Instance.OnOpen.InvokeAsync(task));
        ui.Shell.WaitForAssertion(() => Assert.Contains("Pending to In Progress", ui.Shell.FindComponent<TaskHistoryList>().Markup));
    }

    [Fact]
    public async Task TaskEditor_RefusesADependencyLoop_AndPinsAModelAndEffort()
    {
        await using var ui = await Ui.OpenAsync();
        var first = await ui.Task("First", ui.Alpha);
        var second = await ui.Task("Second", ui.Alpha);
        await ui.Get<ITaskService>().SetDependenciesAsync(second.Id, [first.Id]);
        await ui.Show(Page<Tasks>());
        ui.Shell.WaitForAssertion(() => Assert.Contains("First", ui.Shell.Markup));
        // The card for First is picked by task id, since both tasks are on the board.
        var card = ui.Shell.FindComponents<Cerberus.Components.Tasks.TaskCard>().Single(c => c.Instance.Task.Id == first.Id);
        await ui.Shell.InvokeAsync(() => card.Instance.OnOpen.InvokeAsync(card.Instance.Task));

        // Second already depends on First, so making First depend on Second would close a loop.
        await ui.Set(ui.Shell.FindComponent<TaskDependencyPicker>(), p => p.ChangeAsync([second.Id]));
        // The model is compared by its picker key rather than by reference.
        await ui.Set(ui.Shell.FindComponent<TaskModelPicker>(), p => p.ChangeModelAsync(TaskModelPicker.KeyFor(Mythetech.Agents.Models.AgentModels.All[1])));
        await ui.Set(ui.Shell.FindComponent<TaskModelPicker>(), p => p.ChangeEffortAsync("High"));

        // The refused dependency shows an error and is not stored, while the model and effort
        // changes in the same editor are saved.
        Assert.Contains("would make a loop", ui.Shell.Find(".task-dependency-error").TextContent);
        var stored = (await ui.Get<ITaskService>().GetTaskAsync(first.Id))!;
        Assert.Empty(stored.DependsOn);
        Assert.Equal(TaskModelPicker.KeyFor(Mythetech.Agents.Models.AgentModels.All[1]), TaskModelPicker.KeyFor(stored.GetPinnedModel()!));
        Assert.Equal(Mythetech.Agents.Models.AgentEffort.High, stored.Effort);
    }

    [Fact]
    public async Task DeleteTask_AfterConfirmationRemovesTheFileAndTheRow()
    {
        await using var ui = await Ui.OpenAsync();
        var task = await ui.Task("Doomed", ui.Beta);
        var file = ui.Get<ITaskService>().GetTaskFilePath(task);
        await ui.Show(Page<Tasks>());
        ui.Shell.WaitForAssertion(() => Assert.Contains("Doomed", ui.Shell.Markup));

        // Discarded rather than awaited, because the delete waits on the message box it opens;
        // awaiting it first would block until the confirmation is answered.
        _ = ui.Shell.InvokeAsync(() => ui.Shell.FindComponent<Cerberus.Components.Tasks.TaskCard>().Instance.OnDelete.InvokeAsync(task.Id));
        ui.Shell.WaitForAssertion(() => Assert.Contains("Are you sure you want to delete this task?", ui.Shell.FindComponent<MudMessageBox>().Markup));
        ui.Click("Delete");

        // Polls until the service no longer finds the task, then checks the file and the board.
        await Until(async () => await ui.Get<ITaskService>().GetTaskAsync(task.Id) is null);
        Assert.False(File.Exists(file));
        ui.Shell.WaitForAssertion(() => Assert.DoesNotContain("Doomed", ui.Shell.Markup));
    }

    [Fact]
    public async Task AssignToSession_OffersOnlySessionsThatCanTakeTheTasks_AndMovesThem()
    {
        await using var ui = await Ui.OpenAsync();
        var sessions = ui.Get<ISessionManager>();
        var open = await sessions.CreateSessionAsync("Open");
        var done = await sessions.CreateSessionAsync("Done");
        // The status is set on the object returned by GetSession; the assertions below depend on
        // the manager reading that same object.
        sessions.GetSession(done.Id)!.Status = SessionStatus.Completed;
        await sessions.CreateRunAsync("A run");
        var task = await ui.Task("Assign me", ui.Alpha);
        await ui.Show(Page<Tasks>());
        ui.Shell.WaitForAssertion(() => Assert.Contains("Assign me", ui.Shell.Markup));

        // Not awaited, for the same reason as the delete: the handler waits on the dialog.
        _ = ui.Shell.InvokeAsync(() => ui.Shell.FindComponent<Cerberus.Components.Tasks.TaskCard>().Instance.OnAssignToSession.InvokeAsync(task));
        // Only "Open" is offered; the completed session and the run are left out.
        ui.Shell.WaitForAssertion(() => Assert.Equal(["Open"], ui.Shell.FindComponent<AssignTasksToSessionDialog>().Instance.AvailableSessions.Select(s => s.Name)), TimeSpan.FromSeconds(10));
        var dialog = ui.Shell.FindComponent<AssignTasksToSessionDialog>();
        await ui.Shell.InvokeAsync(() => dialog.Instance.SelectExistingSession(open.Id));
        ui.Click("Add");

        await Until(async () => (await ui.Get<ITaskService>().GetTaskAsync(task.Id))!.SessionId == open.Id);
        Assert.Equal([task.Id], sessions.GetSession(open.Id)!.TaskIds);
    }

    // The rules the jobs rest on.

    [Theory]
    [InlineData("### Task 1: A\n**Priority:** normal\n**Tags:**\n**Description:**\nx\n", "has no Repo line")]
    [InlineData("### Task 1: A\n**Priority:** normal\n**Tags:**\n**Repo:** gamma\n**Description:**\nx\n", "names the repo 'gamma'")]
    [InlineData("### Task 1: A\n**Priority:** normal\n**Tags:**\n**Repo:** {0}\n**Depends on:** Task 1\n**Description:**\nx\n", "depends on itself")]
    [InlineData("### Task 1: A\n**Priority:** normal\n**Tags:**\n**Repo:** {0}\n**Depends on:** Task 4\n**Description:**\nx\n", "which is not in this plan")]
    [InlineData("### Task 1: A\n**Priority:** normal\n**Tags:**\n**Repo:** {0}\n**Description:**\nx\n### Task 2: B\n**Priority:** normal\n**Tags:**\n**Repo:** {1}\n**Depends on:** Task 1\n**Description:**\ny\n", "in different repos")]
    [InlineData("### Task 1: A\n**Priority:** normal\n**Tags:**\n**Repo:** {0}\n**Depends on:** Task 2\n**Description:**\nx\n### Task 2: B\n**Priority:** normal\n**Tags:**\n**Repo:** {0}\n**Depends on:** Task 1\n**Description:**\ny\n", "dependency loop")]
    public async Task Breakdown_ABadBlockRefusesTheWholePlanBeforeAnyTaskIsMade(string breakdown, string error)
    {
        // Each theory case builds its own workspace, so no tasks from another case are present.
        await using var ui = await Ui.OpenAsync();
        // string.Format fills {0} and {1} with the repo names; cases without placeholders pass
        // through unchanged.
        var plan = await ui.Get<IPlanService>().CreatePlanAsync(new CreatePlanRequest("Bad", string.Format(breakdown, ui.Alpha.Name, ui.Beta.Name)));

        // No repo is given for repo-less tasks, so a block without a Repo line cannot fall back
        // and is refused.
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => ui.Get<IPlanTaskGenerator>().GenerateTasksFromPlanAsync(plan, null));

        Assert.Contains(error, refusal.Message);
        // The whole breakdown is checked first: a bad block leaves no tasks made and the plan
        // still a Draft.
        Assert.Empty(await ui.Get<ITaskService>().LoadTasksAsync());
        Assert.Equal(PlanStatus.Draft, (await ui.Get<IPlanService>().GetPlanAsync(plan.Id))!.Status);
    }

    [Theory]
    [InlineData("self", "cannot depend on itself")]
    [InlineData("other repo", "a task can only depend on tasks in its own repo")]
    [InlineData("loop", "would make a loop")]
    [InlineData("missing", "no longer exists")]
    public async Task Dependencies_AreRefusedAndLeftAsTheyWere(string proposal, string error)
    {
        await using var ui = await Ui.OpenAsync();
        var a = await ui.Task("A", ui.Alpha);
        var b = await ui.Task("B", ui.Alpha);
        var c = await ui.Task("C", ui.Alpha);
        var elsewhere = await ui.Task("Elsewhere", ui.Beta);
        var tasks = ui.Get<ITaskService>();
        // Builds the chain C depends on B, B depends on A, so making A depend on C would close a
        // loop.
        await tasks.SetDependenciesAsync(b.Id, [a.Id]);
        await tasks.SetDependenciesAsync(c.Id, [b.Id]);

        // Any other proposal falls to the last arm, a fresh Guid that names no task.
        Guid[] chosen = proposal switch { "self" => [a.Id], "other repo" => [elsewhere.Id], "loop" => [c.Id], _ => [Guid.NewGuid()] };
        var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => tasks.SetDependenciesAsync(a.Id, chosen));

        Assert.Contains(error, refusal.Message);
        // A refused change stores nothing; A keeps no dependencies.
        Assert.Empty((await tasks.GetTaskAsync(a.Id))!.DependsOn);
    }

    [Theory]
    [InlineData("run holds one", "A run holds one task.")]
    [InlineData("worked on elsewhere", "has already been worked on in First")]
    [InlineData("session finished", "Cannot add tasks to a session in status: Completed")]
    [InlineData("pending moves", null)]
    public async Task AddingTasksToASession_FollowsTheAssignmentRules(string rule, string? error)
    {
        await using var ui = await Ui.OpenAsync();
        var sessions = ui.Get<ISessionManager>();
        var first = await sessions.CreateSessionAsync("First");
        var one = await ui.Task("One", ui.Alpha);
        var two = await ui.Task("Two", ui.Beta);
        await sessions.AddTasksToSessionAsync(first.Id, [one.Id]);
        // Only the run case targets a run; every other case targets a second ordinary session.
        var target = rule == "run holds one" ? await sessions.CreateRunAsync("Run") : await sessions.CreateSessionAsync("Second");
        // A task already in progress in First may not be moved to another session.
        if (rule == "worked on elsewhere") await ui.Get<ITaskService>().ChangeStatusAsync(one.Id, TaskStatus.InProgress);
        if (rule == "session finished") sessions.GetSession(target.Id)!.Status = SessionStatus.Completed;

        // Started before the branch; an exception is kept in the task and surfaces when awaited,
        // or through ThrowsAsync.
        var adding = sessions.AddTasksToSessionAsync(target.Id, [one.Id, two.Id]);

        if (error is null)
        {
            // The result is the number of tasks added; moving One empties First.
            Assert.Equal(2, await adding);
            Assert.Empty(sessions.GetSession(first.Id)!.TaskIds);
            Assert.Equal(target.Id, (await ui.Get<ITaskService>().GetTaskAsync(one.Id))!.SessionId);
            return;
        }
        Assert.Contains(error, (await Assert.ThrowsAsync<InvalidOperationException>(() => adding)).Message);
        // A refused call changes nothing: One stays in First and Two gets no session.
        Assert.Equal([one.Id], sessions.GetSession(first.Id)!.TaskIds);
        Assert.Null((await ui.Get<ITaskService>().GetTaskAsync(two.Id))!.SessionId);
    }
}

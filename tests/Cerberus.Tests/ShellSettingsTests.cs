/*
 * Builds the real program with its own registrations, sets up its native menu, and renders the
 * shell in a bUnit context whose unregistered services fall back to the program's provider. Tests
 * then drive the shell through menu clicks, key bindings, the message bus and DOM events, and
 * check navigation, bus messages, menu state, status-bar text and files on disk. Program must run
 * before Ui, since Ui resolves several of the program's singletons. Record subscribes a recorder
 * to the bus and returns a list that fills as messages arrive. Each test disposes its app and
 * bUnit context with await using.
 */
using System.Net;
using System.Text;
using Bunit;
using Cerberus.Components.Dialogs;
using Cerberus.Components.ModelRoles;
using Cerberus.Components.NativeMenu;
using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Components.Sessions.Commands;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Components.Updates;
using Cerberus.Core.Agents;
using Cerberus.Core.Landing;
using Cerberus.Core.ModelRoles;
using Cerberus.Core.Sessions;
using Cerberus.Core.Settings;
using Cerberus.Core.Workspaces;
using Hermes.Menu;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MudBlazor;
using MudBlazor.Services;
using Mythetech.Agents.Models;
using Mythetech.Framework.Components.Settings;
using Mythetech.Framework.Desktop.Updates;
using Mythetech.Framework.Desktop.Updates.Events;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.Files;
using Mythetech.Framework.Infrastructure.Keyboard;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Settings.Events;
using Xunit;

namespace Cerberus.Tests;

/// <summary>The shell and the provider and model settings, on the
/// program's own registrations. Settings saved here are ones no other test reads.</summary>
public class ShellSettingsTests
{
    /// <summary>The program with its native menu built, as <c>HeadlessRunHost</c> builds it before the window runs.</summary>
    private static (Hermes.Blazor.HermesBlazorApp App, NativeMenuBar Bar) Program()
    {
        var (_, app) = ProgramTests.BuildProgram();
        // The bar resolved here is the one passed to the menu service, so the clicks and item
        // states the tests read are on the bar that service works with.
        var bar = app.Services.GetRequiredService<NativeMenuBar>();
        app.Services.GetRequiredService<INativeMenuService>().Initialize(bar);
        return (app, bar);
    }

    private static BunitContext Ui(IServiceProvider services)
    {
        // Loose mode makes JS calls that were not set up return defaults instead of throwing, so
        // MudBlazor components render without each interop call being planned.
        var ui = new BunitContext { JSInterop = { Mode = JSRuntimeMode.Loose } };
        // A circuit's own services; the rest are the program's.
        ui.Services.AddMudServices();
        ui.Services.AddScoped<IFileOpenService, Mythetech.Framework.Components.Dialogs.DialogFileOpenService>();
        // Built by hand so it gets the test context's NavigationManager together with three
        // singletons taken from the program's provider.
        ui.Services.AddScoped(sp => new Cerberus.Components.Infrastructure.Breadcrumbs.BreadcrumbService(sp.GetRequiredService<NavigationManager>(),
            services.GetRequiredService<ISessionManager>(), services.GetRequiredService<Cerberus.Components.Shell.ShellDataState>(), services.GetRequiredService<Cerberus.Components.Worktrees.WorktreeNames>()));
        // Anything not registered above resolves from the program's provider, so the registrations
        // above take precedence over the program's.
        ui.Services.AddFallbackServiceProvider(services);
        return ui;
    }

    /// <summary>The shell as App.razor lays it out: MudBlazor's providers, then MainLayout around a page.</summary>
    private static IRenderedComponent<IComponent> Shell(BunitContext ui) => ui.Render(b =>
    {
        b.OpenComponent<CerberusThemeProvider>(5); b.CloseComponent();
        b.OpenComponent<MudPopoverProvider>(0); b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1); b.CloseComponent();
        b.OpenComponent<MudSnackbarProvider>(2); b.CloseComponent();
        b.OpenComponent<MainLayout>(3);
        // The body is plain text, so the layout is tested without any routed page.
        b.AddComponentParameter(4, "Body", (RenderFragment)(page => page.AddContent(0, "page")));
        b.CloseComponent();
    });

    private static List<T> Record<T>(IServiceProvider services)
    {
        var seen = new List<T>();
        // Every message of type T published from now on is appended, so later assertions see
        // messages sent after this call.
        services.GetRequiredService<IMessageBus>().Subscribe(new Recorder<T>(seen.Add));
        return seen;
    }

    private static string StatusBar(IRenderedComponent<IComponent> shell) =>
        System.Text.RegularExpressions.Regex.Replace(shell.Find(".cerberus-status-bar").TextContent, @"\s+", " ").Trim();

    /// <summary>
    /// A missing item fails with its id instead of a null reference.
    /// </summary>
    private static NativeMenuItem Item(NativeMenuBar bar, string id) => bar.TryGetItem(id, out var item) ? item! : throw new KeyNotFoundException(id);

    // ---- The shell ----

    [Fact]
    public async Task ViewMenuKeyBindingsDrawerAndHomeButtonNavigate()
    {
        var (app, bar) = Program();
        await using var _ = app;
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        var navigation = ui.Services.GetRequiredService<NavigationManager>();

        bar.Click(MenuItemIds.ViewRuns);
        shell.WaitForAssertion(() => Assert.EndsWith("/runs", navigation.Uri));
        var bindings = app.Services.GetRequiredService<KeyBindingBuilder>().Bindings;
        // Takes the last character of each binding's key name, in registration order, so the seven
        // shortcuts and their order are pinned together.
        Assert.Equal(["D", "T", "S", "P", "W", "A", "R"], bindings.Select(b => b.Binding.Key.ToString()[^1..]));
        // The handler runs on the renderer's thread and is awaited there, so the URI can be
        // checked right after without waiting.
        await shell.InvokeAsync(() => bindings.Single(b => b.Id == "nav.plans").Handler(app.Services.GetRequiredService<IMessageBus>(), app.Services));
        Assert.EndsWith("/plans", navigation.Uri);
        // The drawer's panel item navigates like the menu and the key binding do.
        shell.Find("[data-panel-item=tasks]").Click();
        shell.WaitForAssertion(() => Assert.EndsWith("/tasks", navigation.Uri));
        shell.Find("button[aria-label=Home]").Click();
        shell.WaitForAssertion(() => Assert.EndsWith("/dashboard", navigation.Uri));
    }

    [Fact]
    public async Task NativeMenuRunsItsCommandsAndFollowsWorkspaceAndSessions()
    {
        var (app, bar) = Program();
        await using var _ = app;
        // Recorders are attached before the shell renders, so no message published during startup
        // is missed.
        var dialogs = Record<ShowDialog>(app.Services);
        var checks = Record<CheckForUpdates>(app.Services);
        var starts = Record<StartSession>(app.Services);
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        var workspaces = app.Services.GetRequiredService<IWorkspaceService>();
        // Closing first makes the disabled New Run item and the "No workspace loaded" text start
        // from a known state.
        await workspaces.CloseWorkspaceAsync();
        shell.WaitForAssertion(() => Assert.False(Item(bar, MenuItemIds.FileNewRun).IsEnabled));
        Assert.Equal(["App", "File", "View", "Workspace", "Sessions", "Help"], bar.Menus.Select(m => m.Label));
        shell.WaitForAssertion(() => Assert.EndsWith("No workspace loaded", StatusBar(shell)));

        bar.Click(MenuItemIds.AppAbout);
        bar.Click(MenuItemIds.AppCheckForUpdates);
        shell.WaitForAssertion(() => Assert.Single(checks));
        // About is recorded as a ShowDialog message carrying the dialog's component type.
        Assert.Equal(typeof(AboutDialog), Assert.Single(dialogs).ComponentType);

        var ws = await workspaces.CreateWorkspaceAsync("Menus");
        await workspaces.OpenWorkspaceAsync(ws.Id);
        var session = await app.Services.GetRequiredService<ISessionManager>().CreateSessionAsync("menu-run");
        shell.WaitForAssertion(() => Assert.True(Item(bar, MenuItemIds.FileNewRun).IsEnabled && Item(bar, MenuItemIds.WorkspaceClose).IsEnabled));
        // Only session entries carry a submenu; any other items in the Sessions menu are left out.
        var sessions = bar.Menus.Single(m => m.Label == "Sessions").Items.Where(i => i.Submenu is not null).ToList();
        Assert.Equal("menu-run (Created)", Assert.Single(sessions).Label);
        Assert.Equal(["Open", "Start Session", "Add Tasks...", "Delete Session..."], sessions[0].Submenu!.Items.Where(i => !i.IsSeparator).Select(i => i.Label));
        // Session item ids come from SessionMenuItems.IdFor, built from the session id and the
        // action.
        bar.Click(SessionMenuItems.IdFor(session.Id, SessionMenuAction.Start));
        shell.WaitForAssertion(() => Assert.Equal(session.Id, Assert.Single(starts).SessionId));
        // After the collapse in StatusBar, this reads like "1 sessions 0 tasks ... Workspace:
        // Menus".
        shell.WaitForAssertion(() => Assert.Matches(@"^1 sessions 0 tasks .*Workspace: Menus$", StatusBar(shell)));
    }

    [Fact]
    public async Task TheStatusBarTellsWhenNoAgentModelCanRun()
    {
        var (app, _) = Program();
        await using var __ = app;
        // Held in memory only, so no other test's program reads it.
        app.Services.GetRequiredService<ISettingsProvider>().GetSettings<ProviderSettings>()!.CliPathOverride = "/nowhere/claude";
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        // The wait is raised to 20 seconds for the readiness result to reach the status bar.
        shell.WaitForAssertion(() => Assert.Contains("No agent model can run", StatusBar(shell)), TimeSpan.FromSeconds(20));
        shell.Find(".agent-readiness-indicator button").Click();
        // Clicking the indicator opens settings at the Providers section, read back from the
        // content's data-section attribute.
        shell.WaitForAssertion(() => Assert.Equal("Providers", shell.Find(".mt-settings-content").GetAttribute("data-section")));
    }

    [Theory]
    [InlineData(SessionStatus.Created, "Open,Start,AddTasks,Delete")]
    [InlineData(SessionStatus.Running, "Open,Pause,AddTasks,Delete")]
    [InlineData(SessionStatus.Paused, "Open,Resume,AddTasks,Delete")]
    [InlineData(SessionStatus.Completed, "Open,ReviewAndLand,Delete")]
    [InlineData(SessionStatus.Landed, "Open,Delete")]
    [InlineData(SessionStatus.Failed, "Open,Delete")]
    public void ASessionsMenuOffersTheActionsItsStatusAllows(SessionStatus status, string actions) =>
        Assert.Equal(actions, string.Join(',', SessionMenuItems.ActionsFor(status)));

    [Theory]
    [InlineData(null, false, false)]
    [InlineData(DocumentKind.Task, true, false)]
    [InlineData(DocumentKind.Plan, true, true)]
    public async Task SaveReloadAndGenerateFollowTheOpenDocument(DocumentKind? kind, bool saveable, bool generates)
    {
        var (app, bar) = Program();
        await using var _ = app;
        await using var ui = Ui(app.Services);
        // Only the state updater is rendered, and the items are read right after Open with no
        // wait.
        ui.Render<NativeMenuStateUpdater>();
        if (kind is { } open) app.Services.GetRequiredService<OpenDocumentState>().Open(this, open);

        Assert.Equal((saveable, saveable, generates, saveable),
            (Item(bar, MenuItemIds.FileSave).IsEnabled, Item(bar, MenuItemIds.FileReload).IsEnabled,
             Item(bar, MenuItemIds.FileGenerateTasks).IsEnabled, Item(bar, MenuItemIds.ViewRenderedMarkdown).IsEnabled));
    }

    [Theory]
    [InlineData("session.{0}.Pause", true)]
    [InlineData("session.{0}.End", false)]
    [InlineData("session.{0}.Pause.x", false)]
    [InlineData("sessions.{0}.Pause", false)]
    [InlineData("session.not-a-guid.Pause", false)]
    public async Task OnlyWellFormedSessionItemsReachTheSession(string pattern, bool published)
    {
        var (app, _) = Program();
        await using var __ = app;
        var pauses = Record<PauseSession>(app.Services);
        var id = Guid.NewGuid();
        // The "N" format writes the GUID as 32 hex digits with no hyphens.
        await app.Services.GetRequiredService<INativeMenuCommandDispatcher>().HandleMenuItemClickAsync(string.Format(pattern, id.ToString("N")));
        // Checked straight after the awaited dispatch: either exactly this id or nothing.
        Assert.Equal(published ? [id] : Array.Empty<Guid>(), pauses.Select(p => p.SessionId));
    }

    // ---- Settings ----

    [Fact]
    public async Task SettingsShowEverySectionWithTheProgramsOwnEditors()
    {
        var (app, bar) = Program();
        await using var _ = app;
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        // The layout starts the startup hooks; the licence hook hides the separate Privacy section.
        await app.Services.GetRequiredService<Mythetech.Framework.Infrastructure.Initialization.IAsyncInitializationHost>().InitializeAsync();
        bar.Click(MenuItemIds.AppSettings);

        // The label is the last span in each navigation item, so any icon text before it is not
        // compared.
        shell.WaitForAssertion(() => Assert.Equal(["General", "Providers", "Agents", "Models", "Landing", "License & Privacy"],
            shell.FindAll(".mt-settings-nav .mud-list-item .d-flex > span:last-child").Select(i => i.TextContent)));
        // General is the section shown first, so its editor is found before any section is chosen.
        shell.FindComponent<Cerberus.Components.Settings.CommandLineToolSettingEditor>();
        Section(shell, "Providers");
        shell.WaitForAssertion(() => { shell.FindComponent<ClaudeCodeStatusSettingEditor>(); shell.FindComponent<ApiKeysSettingEditor>(); shell.FindComponent<LocalServerStatusSettingEditor>(); });
        Section(shell, "Agents");
        shell.WaitForAssertion(() => shell.FindComponent<ModelChainSettingEditor>());
    }

    [Fact]
    public async Task ADoneSettingsChangeIsSavedAnnouncedAndSurvivesARestart()
    {
        var (app, bar) = Program();
        await using (app)
        {
            var announced = Record<SettingsModelChanged<GeneralSettings>>(app.Services);
            await using var ui = Ui(app.Services);
            var shell = Shell(ui);
            bar.Click(MenuItemIds.AppSettings);
            // Retried inside WaitForAssertion because the settings panel may not have rendered yet
            // when the click returns.
            shell.WaitForAssertion(() => shell.Find("[data-setting=MaxVisibleAgents] input").Change("3"));
            shell.Find("[data-setting=AutoExpandDrawer] input").Change(true);
            // Editing alone announces nothing; the change is only published when Done is pressed.
            Assert.Empty(announced);
            shell.WaitForAssertion(() => Button(shell, "Done").Click());
            shell.WaitForAssertion(() => Assert.Equal(3, Assert.Single(announced).Settings.MaxVisibleAgents));
            // Done also closes the panel.
            Assert.Empty(shell.FindAll(".mt-settings-panel"));
        }

        // A second program built after the first is disposed must read the saved values back from
        // disk.
        var (restarted, _) = Program();
        await using (restarted)
        {
            var general = restarted.Services.GetRequiredService<ISettingsProvider>().GetSettings<GeneralSettings>()!;
            Assert.Equal((3, true), (general.MaxVisibleAgents, general.AutoExpandDrawer));
        }
    }

    [Fact]
    public async Task CancelPutsBackWhatTheDialogChangedAndSavesNothing()
    {
        var (app, _) = Program();
        await using var __ = app;
        var announced = Record<SettingsModelChanged<LandingSettings>>(app.Services);
        // The same settings object the dialog edits, as the next assertion shows the edit reaching
        // it before anything is saved.
        var landing = app.Services.GetRequiredService<ISettingsProvider>().GetSettings<LandingSettings>()!;
        var before = landing.PullRequestFooter;
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        // Opens settings straight at the Landing section through the bus, without the menu.
        await app.Services.GetRequiredService<IMessageBus>().PublishAsync(OpenSettings.At("Landing"));
        shell.WaitForAssertion(() => shell.Find("[data-setting=PullRequestFooter] textarea").Input("Landed by\nCerberus"));
        Assert.Equal("Landed by\nCerberus", landing.PullRequestFooter);

        shell.WaitForAssertion(() => Button(shell, "Cancel").Click());
        shell.WaitForAssertion(() => Assert.Empty(shell.FindAll(".mt-settings-panel")));
        // Cancel puts the earlier value back on that same object and publishes no change.
        Assert.Equal(before, landing.PullRequestFooter);
        Assert.Empty(announced);
    }

    // ---- Theme, About, issue reports and updates ----

    [Fact]
    public async Task TheDrawersThemeToggleSwitchesToDarkAndSavesIt()
    {
        var (app, _) = Program();
        await using var __ = app;
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        var state = app.Services.GetRequiredService<CerberusAppState>();

        shell.Find("button[aria-label=Theme]").Click();
        // The second toggle item selects dark mode.
        shell.WaitForAssertion(() => shell.FindAll(".mud-toggle-item")[1].Click());
        shell.WaitForAssertion(() => Assert.True(state.IsDarkMode));
        // The choice is written to General.json under the test home's config folder.
        var saved = File.ReadAllText(Path.Combine(TestHost.Home, ".config", "Cerberus", "settings", "General.json"));
        Assert.Contains("\"Theme\": \"Dark\"", saved);
        // Found and clicked on the renderer's own thread, so no re-render in between takes the handler away.
        await shell.InvokeAsync(() => shell.FindAll(".mud-toggle-item")[0].Click());
        shell.WaitForAssertion(() => Assert.False(state.IsDarkMode));
    }

    [Fact]
    public async Task AboutShowsTheVersionAndTheLicence()
    {
        var (app, bar) = Program();
        await using var __ = app;
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        bar.Click(MenuItemIds.AppAbout);
        // The dialog must show its title, the current version and the licence text together.
        shell.WaitForAssertion(() => Assert.Contains(shell.FindAll(".mud-dialog"), d => d.TextContent.Contains("About Cerberus")
            && d.TextContent.Contains($"Version {Cerberus.Components.Infrastructure.CerberusVersion.Current}") && d.TextContent.Contains("Community License (non-commercial use)")));
    }

    [Fact]
    public async Task AReportedIssueIsWrittenToTheOutboxWithItsImageAndConfirmed()
    {
        var (app, bar) = Program();
        await using var __ = app;
        var toasts = Record<AddNotification>(app.Services);
        // A random suffix keeps image names from colliding between runs.
        var image = Path.Combine(TestHost.Home, "shot-" + Guid.NewGuid().ToString("N")[..6] + ".png");
        // These eight bytes are later compared with the attached copy byte for byte.
        File.WriteAllBytes(image, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var token = Guid.NewGuid().ToString("N");
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);

        bar.Click(MenuItemIds.HelpReportIssue);
        shell.WaitForAssertion(() => shell.Find(".mud-dialog textarea").Input("The drawer hides " + token));
        // The file is picked through the path prompt of the DialogFileOpenService registered in
        // Ui.
        shell.WaitForAssertion(() => Button(shell, "Attach Images...").Click());
        shell.WaitForAssertion(() => shell.Find(".mt-path-prompt textarea").Input(image));
        shell.WaitForAssertion(() => Button(shell, "Open").Click());
        shell.WaitForAssertion(() => Assert.Contains(Path.GetFileName(image), shell.Markup));
        shell.WaitForAssertion(() => Button(shell, "Send Report").Click());

        shell.WaitForAssertion(() => Assert.Contains(toasts, t => t.Message == "Report sent. Thank you."));
        // Every report.json under the outbox is searched, and the one holding this run's token is
        // taken, since other reports may be there.
        var report = Directory.GetFiles(Path.Combine(TestHost.Home, ".cerberus-outbox", "bug-reports"), "report.json", SearchOption.AllDirectories)
            .Single(f => File.ReadAllText(f).Contains(token));
        Assert.Contains("\"Severity\":\"User\"", File.ReadAllText(report));
        // The image is stored beside the report as "1-" plus its file name, with identical bytes.
        Assert.Equal([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A], File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(report)!, "1-" + Path.GetFileName(image))));
    }

    [Fact]
    public async Task CheckForUpdatesOnACopyTheUpdaterDidNotInstallSaysSo()
    {
        var (app, bar) = Program();
        await using var __ = app;
        var toasts = Record<AddNotification>(app.Services);
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        bar.Click(MenuItemIds.AppCheckForUpdates);
        // A copy the updater did not install answers with one toast, and IsInstalled is false.
        shell.WaitForAssertion(() => Assert.Equal("Updates are not available for this install", Assert.Single(toasts).Message));
        Assert.False(app.Services.GetRequiredService<IUpdateService>().IsInstalled);
    }

    /// <summary>
    /// The four ways the fake update service can behave when asked to check.
    /// </summary>
    public enum Feed { AlreadyFound, Nothing, FoundNow, Fails }

    [Theory]
    [InlineData(Feed.AlreadyFound, "dialog", false)]
    [InlineData(Feed.Nothing, "Cerberus is up to date", true)]
    [InlineData(Feed.FoundNow, "dialog", true)]
    [InlineData(Feed.Fails, "Could not check for updates", true)]
    public async Task AMenuUpdateCheckEndsInOneAnswer(Feed feed, string answer, bool checks)
    {
        var (app, _) = Program();
        await using var __ = app;
        var bus = app.Services.GetRequiredService<IMessageBus>();
        var said = new List<string>();
        bus.Subscribe(new Recorder<AddNotification>(n => said.Add(n.Message)));
        bus.Subscribe(new Recorder<ShowDialog>(_ => said.Add("dialog")));
        var updates = new FakeUpdates(bus, feed);
        // A fresh MenuUpdateCheckState and a fake service, so each row starts with no earlier
        // check.
        var consumer = new UpdateCommandConsumer(updates, bus, new MenuUpdateCheckState(), NullLogger<UpdateCommandConsumer>.Instance);
        // Subscribed to failures so that one published during the check reaches the consumer.
        bus.Subscribe<UpdateCheckFailed>(consumer);

        await consumer.Consume(new CheckForUpdates());
        Assert.Equal([answer], said);
        Assert.Equal(checks, updates.Checked);
        // A background check that fails later is not answered from the menu.
        await bus.PublishAsync(new UpdateCheckFailed(new IOException("offline")));
        // Still one answer: the later failure added nothing.
        Assert.Single(said);
    }

    private sealed class FakeUpdates(IMessageBus bus, Feed feed) : IUpdateService
    {
        public bool Checked { get; private set; }
        public bool IsInstalled => true;
        /// <summary>
        /// Only AlreadyFound starts with an update known before any check.
        /// </summary>
        public AvailableUpdate? AvailableUpdate { get; private set; } = feed == Feed.AlreadyFound ? new AvailableUpdate("2.0.0") : null;

        public async Task CheckForUpdatesAsync()
        {
            Checked = true;
            // A failure is published on the bus during the check instead of being thrown.
            if (feed == Feed.Fails) await bus.PublishAsync(new UpdateCheckFailed(new IOException("offline")));
            if (feed == Feed.FoundNow) AvailableUpdate = new AvailableUpdate("2.0.0");
        }

        public Task CheckForUpdatesOnStartupAsync() => Task.CompletedTask;
        public Task DownloadUpdateAsync(Action<int>? progress = null, CancellationToken ct = default) => Task.CompletedTask;
        public void ApplyUpdateAndRestart() { }
    }

    // ---- Providers and models ----

    [Fact]
    public async Task ProvidersShowTheClaudeCliKeepApiKeysAndProbeTheLocalServer()
    {
        TestHost.LoginClaude();
        await using var server = OpenAiServer.Start();
        var (app, _) = Program();
        await using var __ = app;
        var keys = app.Services.GetRequiredService<IApiKeyStore>();
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        await app.Services.GetRequiredService<IMessageBus>().PublishAsync(OpenSettings.At("Providers"));

        shell.WaitForAssertion(() => Button(shell, "Check again").Click());
        // The wait is raised to 10 seconds for the CLI status to come back.
        shell.WaitForAssertion(() => Assert.Matches("Claude CLI .* is ready", shell.Find("[data-setting=ClaudeCodeStatus]").TextContent), TimeSpan.FromSeconds(10));

        var openAi = shell.Find(".api-key-row[data-provider=OpenAI]");
        // A random suffix so each run saves a different key value.
        openAi.QuerySelector("input")!.Input("sk-test-" + Guid.NewGuid().ToString("N")[..8]);
        shell.Find(".api-key-row[data-provider=OpenAI] .api-key-save button").Click();
        shell.WaitForAssertion(() => Assert.Contains("Saved", shell.Find(".api-key-row[data-provider=OpenAI]").TextContent));
        // The store is queried directly, so the saved key is checked beyond what the row displays.
        Assert.True(await keys.HasKeyAsync(ApiKeyProvider.OpenAI));
        shell.Find(".api-key-row[data-provider=OpenAI] .api-key-remove button").Click();
        shell.WaitForAssertion(() => Assert.Contains("Not set", shell.Find(".api-key-row[data-provider=OpenAI]").TextContent));
        Assert.False(await keys.HasKeyAsync(ApiKeyProvider.OpenAI));

        // The selector matches either a textarea or an input for the endpoint editor.
        shell.Find("[data-setting=LocalEndpoint] textarea, [data-setting=LocalEndpoint] input").Input(server.Endpoint);
        shell.Find("[data-setting=LocalServerStatus] button").Click();
        // "2 models" matches the two models the local server lists.
        shell.WaitForAssertion(() => Assert.Contains($"2 models at {server.Endpoint}", shell.Find("[data-setting=LocalServerStatus]").TextContent), TimeSpan.FromSeconds(10));
        shell.WaitForAssertion(() => Button(shell, "Cancel").Click());
    }

    [Fact]
    public async Task TheAgentChainIsEditedAndTestedAgainstTheLocalServer()
    {
        await using var server = OpenAiServer.Start();
        var (app, _) = Program();
        await using var __ = app;
        var settings = app.Services.GetRequiredService<ISettingsProvider>();
        // Held in memory only, so no other test's program reads it.
        settings.GetSettings<ProviderSettings>()!.LocalEndpoint = server.Endpoint;
        var agents = settings.GetSettings<AgentSettings>()!;
        await using var ui = Ui(app.Services);
        var shell = Shell(ui);
        await app.Services.GetRequiredService<IMessageBus>().PublishAsync(OpenSettings.At("Agents"));

        // Adding a model creates a second row, which SetModelAsync below fills at index 1.
        shell.WaitForAssertion(() => Button(shell, "Add Model").Click());
        var editor = shell.FindComponent<ModelChainSettingEditor>();
        await shell.InvokeAsync(() => editor.Instance.SetModelAsync(1, AgentModels.Resolve(AgentModelProvider.Local, "tiny-llm")));
        // Found and clicked on the renderer's own thread, so the click acts on the chain as rendered.
        await shell.InvokeAsync(() => shell.FindAll(".model-chain-row")[1].QuerySelectorAll(".model-chain-actions button")[0].Click());
        // The edit reaches the live settings object before anything is saved.
        Assert.Equal(["Local:tiny-llm", "ClaudeCode:default"], agents.GetAgentChain().Models.Select(m => $"{m.Provider}:{m.Id}"));

        shell.WaitForAssertion(() => Button(shell, "Test").Click());
        shell.WaitForAssertion(() => Assert.Contains("tiny-llm (Local) answered", shell.Find("[data-setting=Models]").TextContent), TimeSpan.FromSeconds(20));
        shell.WaitForAssertion(() => Button(shell, "Cancel").Click());
        // Cancel restores the default chain on that same object.
        Assert.Equal(AgentSettings.DefaultAgentChain.Models, agents.GetAgentChain().Models);
    }

    [Theory]
    [InlineData("ClaudeCode:default\nLocal:qwen:7b", "ClaudeCode:default,Local:qwen:7b")]
    [InlineData("claudecode:default\nAnthropic:no-such-model\n:x\nLocal:\nOpenAI", "")]
    [InlineData("  Anthropic:claude-sonnet-5  \n\n", "Anthropic:claude-sonnet-5")]
    public void AChainLineCountsOnlyWhenItNamesAKnownModel(string text, string models) =>
        Assert.Equal(models, string.Join(',', ModelChainText.Parse(text).Select(m => $"{m.Provider}:{m.Id}")));

    private static AngleSharp.Dom.IElement Button(IRenderedComponent<IComponent> shell, string text) =>
        shell.FindAll("button").Last(b => b.TextContent.Trim() == text);

    /// <summary>A small OpenAI-compatible server on 127.0.0.1: two models, and every chat answered "OK".</summary>
    private sealed class OpenAiServer : IAsyncDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly Task _loop;

        private OpenAiServer()
        {
            // Binding to port 0 lets the system pick a free port, which is read and then handed to
            // the HTTP listener.
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The endpoint includes /v1 while the prefix is the root, so /v1/models and
            // /v1/chat/completions both reach the listener.
            Endpoint = $"http://127.0.0.1:{port}/v1";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            _loop = Task.Run(ServeAsync);
        }

        public string Endpoint { get; }

        public static OpenAiServer Start() => new();

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener stops, which ends the loop and
                // completes its task.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                var body = context.Request.Url!.AbsolutePath switch
                {
                    "/v1/models" => """{"object":"list","data":[{"id":"tiny-llm"},{"id":"tiny-coder"}]}""",
                    "/v1/chat/completions" => """{"choices":[{"message":{"role":"assistant","content":"OK"}}]}""",
                    _ => null,
                };
                // Any other path gets 404 with an empty body.
                context.Response.StatusCode = body is null ? 404 : 200;
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Stopping ends the loop, and awaiting it makes sure it has finished before disposal
            // returns.
            _listener.Stop();
            await _loop;
        }
    }

    private static void Section(IRenderedComponent<IComponent> shell, string name) =>
        shell.FindAll(".mt-settings-nav .mud-list-item").First(i => i.TextContent.EndsWith(name)).Click();

    /// <summary>
    /// A bus consumer that hands each message to the given action and finishes at once.
    /// </summary>
    private sealed class Recorder<T>(Action<T> record) : IConsumer<T>
    {
        public Task Consume(T message)
        {
            record(message);
            return Task.CompletedTask;
        }
    }
}

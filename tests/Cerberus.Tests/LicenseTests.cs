/*
 * Builds the real program with licensing as shipped and checks licence behaviour. This covers
 * terms acceptance that persists across a restart, refused and foreign keys, and the refresher
 * revoking a stored key on each interval with the views showing community terms. It also checks
 * that the agent slot limit holds extra runs waiting, that diagnostics switches follow the licence
 * or the privacy toggles, that startup hooks run once in order, and that a smoke run against a
 * headless browser passes. NewUser resets the shared licence settings before each test. Until
 * polls for asynchronous effects, and Recorder and LinkRecorder capture bus messages and opened
 * links.
 */
using Bunit;
using Cerberus.Components.Licensing;
using Cerberus.Core.Agents;
using Cerberus.Core.Diagnostics;
using Cerberus.Core.Licensing;
using Cerberus.Core.Licensing.Services;
using Cerberus.Core.Runs;
using Cerberus.Core.Sessions;
using Cerberus.Core.Settings;
using Cerberus.Core.Workspaces;
using Hermes.Blazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Smoke;
using Mythetech.Platform.Sdk.Diagnostics;
using Mythetech.Platform.Sdk.Licensing;
using Mythetech.Platform.Sdk.Telemetry;
using Xunit;

namespace Cerberus.Tests;

/// <summary>Licence, diagnostics consent, startup hooks and the smoke run, on the
/// program's own registrations with licensing on as shipped.</summary>
public class LicenseTests
{
    /// <summary>The program's builder with every registration of Program, built, with extra arguments.</summary>
    internal static HermesBlazorApp Build(params string[] args)
    {
        // Port 0 lets each built app bind a free local port, so several tests can build apps
        // without clashing. Extra arguments are appended after it.
        var builder = CerberusApp.CreateBuilder(["--urls", "http://127.0.0.1:0", .. args]);
        Program.AddServices(builder);
        return builder.Build();
    }

    /// <summary>A new user's licence settings: no key, terms never accepted, nothing announced.</summary>
    private static LicenseSettings NewUser(IServiceProvider services, string key = "", int termsVersion = 0)
    {
        // Overwrites key, terms version and announced notice on the settings object. The tests
        // later read that same object to see what the licence service stored or cleared.
        var settings = services.GetRequiredService<ISettingsProvider>().GetSettings<LicenseSettings>()!;
        (settings.LicenseKey, settings.AcceptedTermsVersion, settings.AnnouncedNotice) = (key, termsVersion, null);
        return settings;
    }

    /// <summary>
    /// The first app accepts the terms and is disposed. A second app built afterwards must read the
    /// acceptance back and release diagnostics at once.
    /// </summary>
    [Fact]
    public async Task AcceptedTermsAreRecordedAndSurviveARestart()
    {
        await using (var app = Build())
        {
            NewUser(app.Services);
            var license = app.Services.GetRequiredService<ILicenseService>();
            license.ApplyStoredLicense();
            // Diagnostics stay held while the terms are not yet accepted.
            Assert.True(license.Current.DiagnosticsHeld);
            await license.AcceptTermsAsync();
            Assert.False(license.Current.DiagnosticsHeld);
        }

        await using (var app = Build())
        {
            Assert.False(LicenseTerms.NeedsAcceptance(app.Services.GetRequiredService<ISettingsProvider>().GetSettings<LicenseSettings>()!));
            var license = app.Services.GetRequiredService<ILicenseService>();
            license.ApplyStoredLicense();
            Assert.False(license.Current.DiagnosticsHeld);
        }
    }

    /// <summary>
    /// An unrecognised key is refused as Invalid with the validator's refusal text. A blank key
    /// counts as Missing with no message. In both cases nothing is stored and the community limits
    /// stay.
    /// </summary>
    [Theory]
    [InlineData("CERBERUS-1-0123456789", LicenseStatus.Invalid, StandInLicenseKeyValidator.Refusal)]
    [InlineData("   ", LicenseStatus.Missing, null)]
    public async Task AnEnteredKeyIsRefusedAndNotStored(string key, LicenseStatus status, string? message)
    {
        await using var app = Build();
        var settings = NewUser(app.Services, termsVersion: LicenseTerms.CurrentVersion);
        var license = app.Services.GetRequiredService<ILicenseService>();
        license.ApplyStoredLicense();

        var result = await license.ActivateAsync(key);

        Assert.Equal((status, message), (result.Status, result.Message));
        Assert.Equal("", settings.LicenseKey);
        Assert.Equal(LicenseTier.Community, license.Current.Tier);
        // The agent limit is read from IAgentLimit, which shows the tier change, or lack of one,
        // reaching the slot limit.
        Assert.Equal(LicenseLimits.CommunityConcurrentAgents, app.Services.GetRequiredService<IAgentLimit>().ConcurrentAgents);
    }

    /// <summary>
    /// Only a key whose prefix names another product gets a refusal. A lower-case Cerberus prefix
    /// and text that is not a key both return null.
    /// </summary>
    [Theory]
    [InlineData("ACME-12-abc", "This is a Acme license key. A Cerberus key starts with CERBERUS-.")]
    [InlineData("cerberus-1-abc", null)]
    [InlineData("not a key", null)]
    public void AKeyForAnotherProductIsNamed(string key, string? refusal) =>
        Assert.Equal(refusal, LicenseKeyRefusal.ForAnotherProduct(key, CerberusLicense.Product));

    [Fact]
    public async Task TheRefresherRevokesAStoredKeyOnEachIntervalAndTheViewsShowTheCommunityTerms()
    {
        // A refresh interval of 0.3 seconds makes the refresher run several passes within the
        // polling window.
        await using var app = Build("--Licensing:RefreshInterval=00:00:00.3");
        var settings = NewUser(app.Services, "CERBERUS-1-from-an-earlier-install", LicenseTerms.CurrentVersion);
        var license = app.Services.GetRequiredService<ILicenseService>();
        var announced = new List<string>();
        var bus = app.Services.GetRequiredService<Mythetech.Framework.Infrastructure.MessageBus.IMessageBus>();
        var changes = 0;
        // Announcement texts and change events are counted, so each refresher pass can be
        // observed. Changes are counted with Interlocked because events may arrive on other
        // threads.
        bus.Subscribe(new Recorder<Cerberus.Core.Licensing.Events.LicenseAnnouncementEvent>(e => announced.Add(e.Text)));
        bus.Subscribe(new Recorder<Cerberus.Core.Licensing.Events.LicenseChangedEvent>(_ => Interlocked.Increment(ref changes)));
        // A key left from an earlier install is already Invalid when applied, before the refresher
        // starts.
        Assert.Equal(LicenseStatus.Invalid, license.ApplyStoredLicense().Status);

        app.Services.GetRequiredService<LicenseRefresher>().Start();
        // The first pass clears the stored key, sets an entitlement notice and announces it
        // exactly once.
        await Until(() => changes == 1);
        Assert.Equal("", settings.LicenseKey);
        Assert.Equal(LicenseNoticeKind.Entitlement, license.Current.Notice.Kind);
        Assert.StartsWith("Your license no longer covers this version of Cerberus.", Assert.Single(announced));

        // The next pass, one interval on, refuses a key stored again.
        settings.LicenseKey = "CERBERUS-1-stored-again";
        license.ApplyStoredLicense();
        await Until(() => changes == 2);
        Assert.Equal("", settings.LicenseKey);

        var links = new List<string>();
        // Opened links go to a recorder, and every other service comes from the program, so the
        // views render the revoked licence state.
        using var ui = new BunitContext { JSInterop = { Mode = JSRuntimeMode.Loose } };
        ui.Services.AddSingleton<ILinkOpenService>(new LinkRecorder(links));
        ui.Services.AddFallbackServiceProvider(app.Services);
        Assert.Contains("Commercial license ended", ui.Render<LicenseStatusIndicator>().Markup);
        Assert.Contains("Community License (non-commercial use)", ui.Render<LicenseLabel>().Markup);
        var section = ui.Render<LicenseSettingsContent>();
        Assert.Contains("Commercial License Ended", section.Markup);
        section.Find(".license-manage").Click();
        // Clicking manage opens the subscriptions page through ILinkOpenService exactly once.
        Assert.Equal(["https://platform.contoso.example/subscriptions"], links);
    }

    [Fact]
    public async Task OneAgentMoreThanTheLimitWaitsForAFreeSlot()
    {
        // Logs the agent CLI in for the test host, so dispatched runs can start agents.
        TestHost.LoginClaude();
        await using var app = Build();
        NewUser(app.Services, termsVersion: LicenseTerms.CurrentVersion);
        app.Services.GetRequiredService<ILicenseService>().ApplyStoredLicense();
        // Other tests may have saved commands that are always allowed; this program asks as a new one would.
        var agents = app.Services.GetRequiredService<ISettingsProvider>().GetSettings<AgentSettings>()!;
        (agents.DefaultPermissionMode, agents.AutoApprovePatterns) = (new AgentSettings().DefaultPermissionMode, AgentSettings.DefaultAutoApprovePatterns);
        var workspaces = app.Services.GetRequiredService<IWorkspaceService>();
        var runs = app.Services.GetRequiredService<IRunService>();
        var ws = await workspaces.CreateWorkspaceAsync("Limit");
        await workspaces.OpenWorkspaceAsync(ws.Id);
        var repo = (await workspaces.AddProjectsAsync(ws.Id, [TestHost.NewRepo("limit")])).Value!.Results[0].Repo!;

        // Agents in the default permission mode wait for approval, so each one keeps its slot.
        var started = new List<Guid>();
        // Four runs are dispatched against a community limit of three.
        foreach (var name in new[] { "Add one", "Add two", "Add three", "Add four" })
            started.Add((await runs.DispatchAsync(new RunRequest(repo.Id, name))).Id);
        // Reads every run's status in dispatch order, so an index into the result matches the same
        // index in started.
        async Task<RunStatus[]> Statuses() => [.. await Task.WhenAll(started.Select(async id => (await runs.GetRunAsync(id)).Status))];
        await Until(async () => (await Statuses()).Count(s => s == RunStatus.NeedsYou) == 3);
        Assert.Equal(RunStatus.WaitingForSlot, Assert.Single(await Statuses(), s => s != RunStatus.NeedsYou));
        // The capacity limit is three with no slot free while the fourth run waits.
        Assert.Equal((3, 0), (app.Services.GetRequiredService<IAgentCapacity>().Limit ?? 0, app.Services.GetRequiredService<IAgentCapacity>().Free));

        // Pausing one frees its slot for the one waiting.
        var waiting = started[Array.IndexOf(await Statuses(), RunStatus.WaitingForSlot)];
        // Stops one of the runs holding a slot. Polling then shows the waiting run starting and
        // reaching NeedsYou.
        await app.Services.GetRequiredService<ISessionManager>().StopSessionAsync(started.First(id => id != waiting));
        await Until(async () => (await runs.GetRunAsync(waiting)).Status == RunStatus.NeedsYou);
    }

    /// <summary>
    /// The columns are licensing, terms accepted, smoke run, usage toggle, crash toggle, and then
    /// the expected usage, crash and error switches. With licensing on and terms accepted, all
    /// three are on. Unaccepted terms or a smoke run turn all three off. With licensing off, usage
    /// and crash follow their toggles and error reporting stays off.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, false, true, true, true)]
    [InlineData(true, false, false, true, true, false, false, false)]
    [InlineData(true, true, true, false, false, false, false, false)]
    [InlineData(false, true, false, true, false, true, false, false)]
    [InlineData(false, true, false, false, true, false, true, false)]
    public async Task DiagnosticsFollowTheLicenceOrThePrivacyToggles(bool licensing, bool termsAccepted, bool smoke,
        bool usageToggle, bool crashToggle, bool usage, bool crash, bool error)
    {
        // The bool is written into the argument as True or False.
        await using var app = Build($"--Licensing:Enabled={licensing}");
        var services = app.Services;
        NewUser(services, termsVersion: termsAccepted ? LicenseTerms.CurrentVersion : 0);
        services.GetRequiredService<SmokeTestContext>().IsEnabled = smoke;
        var diagnostics = services.GetRequiredService<ISettingsProvider>().GetSettings<DiagnosticsSettings>()!;
        (diagnostics.UsageDiagnosticsEnabled, diagnostics.CrashReportingEnabled) = (usageToggle, crashToggle);

        // The licence state is published on resolving; the synchronizer hands it to the switches.
        services.GetRequiredService<ILicenseService>().ApplyStoredLicense();
        await services.GetRequiredService<Mythetech.Framework.Infrastructure.MessageBus.IMessageBus>()
            .PublishAsync(new Cerberus.Core.Licensing.Events.LicenseChangedEvent());

        // All three switches are compared in one tuple, so a failure shows every value together.
        Assert.Equal((usage, crash, error), (services.GetRequiredService<PlatformTelemetryOptions>().Enabled,
            services.GetRequiredService<CrashReportingOptions>().Enabled, services.GetRequiredService<ErrorReportingOptions>().Enabled));
    }

    /// <summary>
    /// Checks the hook names in their Order, then that initialising twice returns the same task, so
    /// the hooks run only once.
    /// </summary>
    [Fact]
    public async Task StartupHooksRunOnceInTheirOrder()
    {
        await using var app = Build();
        NewUser(app.Services, termsVersion: LicenseTerms.CurrentVersion);
        Assert.Equal(
            ["Provider settings", "Agent models", "License", "Diagnostics", "Notifications", "Claude Code", "Agent readiness", "Dispatch inbox"],
            app.Services.GetServices<IAsyncInitializationHook>().OrderBy(h => h.Order).Select(h => h.Name));

        var host = app.Services.GetRequiredService<IAsyncInitializationHost>();
        var run = host.InitializeAsync();
        Assert.Same(run, host.InitializeAsync());
        await run;

        // After initialising, the licence is resolved, the refresher is running, usage telemetry
        // is on because the terms were accepted, and the agent CLI has a status.
        Assert.True(app.Services.GetRequiredService<ILicenseService>().Current.IsResolved);
        Assert.True(app.Services.GetRequiredService<LicenseRefresher>().IsRunning);
        Assert.True(app.Services.GetRequiredService<PlatformTelemetryOptions>().Enabled);
        Assert.NotNull(app.Services.GetRequiredService<IClaudeCliState>().Status);
    }

    [Fact]
    public async Task TheSmokeRunPassesItsChecksOnceTheWindowConnects()
    {
        await using var app = Build("--applicationName", "Cerberus");
        // Starts a smoke run with a 60 second limit. It only finishes once a browser connects to
        // the window.
        var smoke = HeadlessRunHost.SmokeRunAsync(app, TimeSpan.FromSeconds(60));
        await Until(() => app.Window.Url is not null);
        // Opens a headless Chromium at the window's URL with a fresh profile directory, so no
        // earlier browser state is used.
        using var browser = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/chromium",
            ["--headless", "--no-sandbox", "--disable-gpu", "--no-first-run", $"--user-data-dir={Directory.CreateTempSubdirectory().FullName}", app.Window.Url!])
        { RedirectStandardError = true, RedirectStandardOutput = true })!;
        try
        {
            // Exit code 0 means the smoke run passed. The verdict must list exactly these passed
            // checks, in this order.
            Assert.Equal(0, await smoke);
            var results = await app.Services.GetRequiredService<SmokeTestContext>().Verdict;
            Assert.Equal(["cerberus/scripts", "cerberus/database", "cerberus/pty"], results.Where(r => r.Passed).Select(r => r.Name));
        }
        finally
        {
            // Kills the browser and its children even if an assertion fails, so no browser
            // outlives the test.
            browser.Kill(entireProcessTree: true);
        }
    }

    /// <summary>
    /// Wraps a synchronous condition for the asynchronous poller.
    /// </summary>
    private static async Task Until(Func<bool> condition) => await Until(() => Task.FromResult(condition()));

    /// <summary>
    /// Checks up to 200 times with 100 ms between checks, about 20 seconds in all. It then asserts
    /// one final check, so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 200 && !await condition(); i++)
            await Task.Delay(100);
        Assert.True(await condition());
    }

    /// <summary>
    /// A bus consumer that hands each message to the given action and completes synchronously.
    /// </summary>
    private sealed class Recorder<T>(Action<T> record) : Mythetech.Framework.Infrastructure.MessageBus.IConsumer<T>
    {
        public Task Consume(T message)
        {
            record(message);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Records requested URLs instead of opening them, so the test can assert which link was
    /// opened.
    /// </summary>
    private sealed class LinkRecorder(List<string> links) : ILinkOpenService
    {
        public Task OpenLinkAsync(string url)
        {
            links.Add(url);
            return Task.CompletedTask;
        }
    }
}

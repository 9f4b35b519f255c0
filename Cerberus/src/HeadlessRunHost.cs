using Cerberus.Components.NativeMenu;
using Cerberus.Core.Runs.Inbox;
using Cerberus.Core.Runs.Inbox.Services;
using Cerberus.Core.Workspaces;
using Hermes.Blazor;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus;

/// <summary>
/// Runs the built app: <c>cerberus smoke</c> runs the smoke checks and exits with their verdict;
/// <c>cerberus run …</c> hands a request to the open program through the
/// dispatch inbox and prints its answer; anything else runs the window (the page served by the
/// Hermes host) until it is closed.
/// </summary>
public static class HeadlessRunHost
{
    public static async Task TryRunAsync(string[] args, HermesBlazorApp app)
    {
        if (args is [SmokeCommand, ..])
        {
            Environment.ExitCode = await SmokeRunAsync(app, SmokeWait);
            return;
        }

        if (args is ["run", ..])
        {
            Environment.ExitCode = await RunAsync(args[1..], app.Services, Directory.GetCurrentDirectory(),
                Console.Out, DispatchInboxWatcher.Expiry, TimeSpan.FromMilliseconds(250));
            return;
        }

        // The native menu is built once the window's menu bar exists.
        app.Services.GetRequiredService<INativeMenuService>().Initialize(app.Services.GetRequiredService<Hermes.Menu.NativeMenuBar>());
        await app.RunAsync();
    }

    internal const string SmokeCommand = "smoke";
    internal static readonly TimeSpan SmokeWait = TimeSpan.FromMinutes(2);

    /// <summary>
    /// The post-update smoke run: serves the window with the smoke context on (no update check, no
    /// tool server); when the page connects, the smoke checks run in its circuit and the run stops
    /// with their verdict. Returns the exit code: 0 when every check passed.
    /// </summary>
    internal static async Task<int> SmokeRunAsync(HermesBlazorApp app, TimeSpan wait)
    {
        var smoke = app.Services.GetRequiredService<SmokeTestContext>();
        smoke.IsEnabled = true;
        var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Cerberus.Smoke");
        await app.StartAsync();
        logger.LogInformation("Smoke run: the checks run when the window at {Url} connects", app.Window.Url);
        var code = 1;
        try
        {
            var results = await smoke.Verdict.WaitAsync(wait);
            foreach (var result in results)
                logger.Log(result.Passed ? LogLevel.Information : LogLevel.Error, "Smoke check {Name}: {Outcome}", result.Name, result.Failure ?? "passed");
            code = results.All(r => r.Passed) ? 0 : 1;
        }
        catch (TimeoutException)
        {
            logger.LogError("Smoke run: no window connected within {Wait}", wait);
        }
        logger.LogInformation("Smoke run {Verdict}", code == 0 ? "passed" : "failed");
        await app.StopAsync();
        return code;
    }

    internal const string Usage = "Usage: cerberus run [--repo PATH] [--base BRANCH] [--model MODEL] [--effort EFFORT] [--plan] INSTRUCTION";

    /// <summary>
    /// <c>cerberus run</c>: writes the request for the workspace that holds the repo (the folder it
    /// is run in, or <c>--repo</c>), waits for the open program to answer, and prints the answer.
    /// A request nobody claims within <paramref name="wait"/> is withdrawn. Returns the exit code.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, IServiceProvider services, string folder,
        TextWriter output, TimeSpan wait, TimeSpan poll)
    {
        string repo = folder, baseBranch = "", model = "", effort = "";
        var plan = false;
        var words = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--plan": plan = true; break;
                case "--repo" when i + 1 < args.Length: repo = Path.GetFullPath(args[++i], folder); break;
                case "--base" when i + 1 < args.Length: baseBranch = args[++i]; break;
                case "--model" when i + 1 < args.Length: model = args[++i]; break;
                case "--effort" when i + 1 < args.Length: effort = args[++i]; break;
                default: words.Add(args[i]); break;
            }
        }

        var instruction = string.Join(' ', words).Trim();
        if (instruction.Length == 0 || instruction.StartsWith("--", StringComparison.Ordinal))
        {
            await output.WriteLineAsync(Usage);
            return 2;
        }

        // The repo is the workspace project that holds the folder; of several workspaces with it,
        // the one opened last.
        var match = (await services.GetRequiredService<IWorkspaceService>().GetWorkspacesAsync())
            .SelectMany(w => w.Projects.Where(p => Holds(p.Path, repo)).Select(p => (Workspace: w, Project: p)))
            .OrderByDescending(m => m.Workspace.LastOpenedAt).ThenByDescending(m => m.Project.Path.Length)
            .FirstOrDefault();
        if (match.Workspace is null)
        {
            await output.WriteLineAsync($"No Cerberus workspace has {repo}. Add the repo to a workspace first.");
            return 1;
        }

        var inbox = services.GetRequiredService<IDispatchInbox>();
        var request = new DispatchRequest(DispatchRequest.CurrentVersion, Guid.NewGuid(), match.Workspace.Id,
            match.Project.Path, instruction, baseBranch, model, effort, plan, DateTime.UtcNow);
        await inbox.WriteRequestAsync(request);
        await output.WriteLineAsync($"Sent to Cerberus (workspace {match.Workspace.Name}); waiting for it to answer…");

        // A request already claimed cannot be withdrawn: its answer is on the way, so it gets one
        // more wait.
        var deadline = DateTime.UtcNow + wait;
        var claimed = false;
        DispatchResult? result;
        while ((result = await inbox.ReadResultAsync(request.Id)) is null)
        {
            if (DateTime.UtcNow > deadline)
            {
                if (claimed || inbox.TryWithdraw(request.Id))
                {
                    await output.WriteLineAsync($"Cerberus did not answer. Open workspace {match.Workspace.Name} in Cerberus and try again.");
                    return 1;
                }
                claimed = true;
                deadline = DateTime.UtcNow + wait;
            }
            await Task.Delay(poll);
        }

        if (!result.Accepted)
        {
            await output.WriteLineAsync(result.Error);
            return 1;
        }
        await output.WriteLineAsync(result.RunId is { } id
            ? $"Started run \"{result.RunName}\" in {result.WorkspaceName} ({id})."
            : $"Sent \"{result.RunName}\" to planning in {result.WorkspaceName}.");
        return 0;
    }

    private static bool Holds(string project, string folder)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(project));
        folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        return string.Equals(root, folder, StringComparison.OrdinalIgnoreCase)
            || folder.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}

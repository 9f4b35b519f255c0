/*
 * Gives the whole test assembly one private home folder, set up once before any test runs, and
 * offers helpers the tests share. These are a service provider built from the program's own
 * registration calls, throwaway git repositories, and a git runner that throws on failure. Home is
 * filled by Init and then read by every path-building helper, so none of them work until the
 * module initializer has run.
 */
using System.Runtime.CompilerServices;
using Cerberus.Core;
using Cerberus.Core.Workspaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Framework.Infrastructure.Extensions;

namespace Cerberus.Tests;

/// <summary>Every test runs with HOME and CERBERUS_HOME in a fresh temp folder, and builds the
/// services through the program's own registration calls.</summary>
internal static class TestHost
{
    /// <summary>
    /// Empty until Init runs. Every helper below builds its paths under it, so each run writes only
    /// inside its own temp folder.
    /// </summary>
    public static string Home { get; private set; } = "";

    /// <summary>
    /// Runs once when the assembly loads, ahead of any test code, so the variables are in place
    /// before any service reads them. Clearing the XDG variables leaves HOME as the only base for
    /// data and config folders. The git identity lets the commits in NewRepo succeed even though
    /// the fresh HOME has no git config.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The N format gives 32 hex digits with no dashes, so every run gets a folder of its own.
        Home = Path.Combine(Path.GetTempPath(), "cerberus-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Environment.SetEnvironmentVariable("CERBERUS_HOME", Path.Combine(Home, ".cerberus"));
        Environment.SetEnvironmentVariable("MCP_HTTP_PORT", "0");
        Environment.SetEnvironmentVariable("GIT_AUTHOR_NAME", "Test");
        Environment.SetEnvironmentVariable("GIT_AUTHOR_EMAIL", "test@example.invalid");
        Environment.SetEnvironmentVariable("GIT_COMMITTER_NAME", "Test");
        Environment.SetEnvironmentVariable("GIT_COMMITTER_EMAIL", "test@example.invalid");
        // bunit's wait timeout is one static value for the whole run: set here, before any test class.
        Bunit.BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(15);
    }

    /// <summary>
    /// Each call builds a new, separate provider, which the caller owns and disposes, as the tests
    /// do with await using. Licensing is switched on through an in-memory setting rather than a
    /// settings file.
    /// </summary>
    public static ServiceProvider CoreServices()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Licensing:Enabled"] = "true" })
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddMythetechFramework();
        services.AddWorkspaceService();
        services.AddSingleton<IWorkspaceLocks>(_ => Cerberus.Core.Workspaces.Services.WorkspaceLocks.ForThisProcess());
        services.AddCerberusCore(configuration);
        return services.BuildServiceProvider();
    }

    /// <summary>Logs the `claude` stand-in in under the test HOME, so it takes agent work.</summary>
    public static void LoginClaude()
    {
        // Waits for the login command to exit before returning, so work started afterwards sees
        // the login. Its exit code is not checked.
        using var login = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("claude", "auth login") { RedirectStandardOutput = true })!;
        login.WaitForExit();
    }

    /// <summary>A git repository with one commit on main.</summary>
    public static string NewRepo(string name)
    {
        // A six-character slice of a fresh GUID lets tests reuse a name such as alpha without
        // clashing, giving alpha- followed by six hex digits.
        var path = Path.Combine(Home, "repos", name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(path);
        // -b main names the first branch explicitly, so tests can rely on main whatever the
        // machine's default branch is.
        Git(path, "init", "-q", "-b", "main");
        // Git refuses to commit when nothing is staged, so one file is written to give the initial
        // commit content.
        File.WriteAllText(Path.Combine(path, "README.md"), "# " + name + "\n");
        Git(path, "add", ".");
        Git(path, "commit", "-q", "-m", "initial");
        return path;
    }

    /// <summary>
    /// Passes each argument separately through ArgumentList, so paths with spaces need no quoting.
    /// Standard output is read to the end before waiting. Standard error is read only on a non-zero
    /// exit, to build the exception message. The output is trimmed, so a listing with no lines
    /// comes back as an empty string.
    /// </summary>
    public static string Git(string dir, params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo("git") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = System.Diagnostics.Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException($"git {string.Join(' ', args)}: {p.StandardError.ReadToEnd()}");
        return output.Trim();
    }
}

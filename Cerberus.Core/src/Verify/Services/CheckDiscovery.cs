/*
 * Suggests checks for a repository by looking only at files in its top folder; each suggestion
 * carries a title, a command and the file that led to it. The rules run in a fixed order (npm,
 * .NET, Cargo, Make, Go, pytest), and that is the order of the returned list. A package.json,
 * Makefile or pyproject.toml that is missing or unreadable adds nothing instead of raising an
 * error.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Cerberus.Core.Verify.Services;

/// <summary>
/// Suggests checks from the build files at the top of a repository: npm scripts, .NET solutions and
/// projects, Cargo, Make targets, Go modules and pytest.
/// </summary>
internal static class CheckDiscovery
{
    private static readonly string[] NpmScripts = ["build", "lint", "test"];

    /// <summary>
    /// ToList runs the lazy iterator to the end here, so the files are read at call time.
    /// DistinctBy keeps the first suggestion for each command string.
    /// </summary>
    public static IEnumerable<SuggestedCheck> Discover(string repoPath) =>
        Directory.Exists(repoPath) ? Find(repoPath).DistinctBy(s => s.Command).ToList() : [];

    private static IEnumerable<SuggestedCheck> Find(string repo)
    {
        var package = Path.Combine(repo, "package.json");
        foreach (var script in Scripts(package))
            yield return new(Title(script), $"npm run {script}", "package.json");

        // Pattern order decides which file is named, so a solution wins over a project. One dotnet
        // build and one dotnet test are suggested however many matching files exist.
        var dotnet = new[] { "*.sln", "*.slnx", "*.csproj", "*.fsproj" }
            .SelectMany(p => Directory.EnumerateFiles(repo, p)).FirstOrDefault();
        if (dotnet is not null)
        {
            yield return new("Build", "dotnet build", Path.GetFileName(dotnet));
            yield return new("Test", "dotnet test", Path.GetFileName(dotnet));
        }

        if (File.Exists(Path.Combine(repo, "Cargo.toml")))
            yield return new("Test", "cargo test", "Cargo.toml");

        var makefile = new[] { "GNUmakefile", "Makefile", "makefile" }
            .Select(n => Path.Combine(repo, n)).FirstOrDefault(File.Exists);
        if (makefile is not null)
        {
            var text = Read(makefile);
            // test is checked before check. A Makefile with "test: build" and "check:" yields Test
            // (make test) and then Check (make check), while a lone "test := value" yields
            // nothing.
            foreach (var target in new[] { "test", "check" }.Where(t => MakeTarget(t).IsMatch(text)))
                yield return new(Title(target), $"make {target}", Path.GetFileName(makefile));
        }

        if (File.Exists(Path.Combine(repo, "go.mod")))
            yield return new("Test", "go test ./...", "go.mod");

        // pytest.ini takes precedence. Otherwise any occurrence of pytest in pyproject.toml
        // counts, and a missing pyproject.toml reads as empty, so the result is null.
        var pytest = File.Exists(Path.Combine(repo, "pytest.ini")) ? "pytest.ini"
            : Read(Path.Combine(repo, "pyproject.toml")).Contains("pytest") ? "pyproject.toml"
            : null;
        if (pytest is not null)
            yield return new("Test", "pytest", pytest);
    }

    /// <summary>The npm scripts of interest that package.json declares; none when it is missing or unreadable.</summary>
    private static List<string> Scripts(string file)
    {
        try
        {
            if (!File.Exists(file)) return [];
            using var json = JsonDocument.Parse(File.ReadAllText(file));
            return json.RootElement.TryGetProperty("scripts", out var scripts) && scripts.ValueKind == JsonValueKind.Object
                ? NpmScripts.Where(s => scripts.TryGetProperty(s, out _)).ToList()
                : [];
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    private static string Read(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file) : string.Empty; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return string.Empty; }
    }

    /// <summary>
    /// Capitalizes the first letter, so test gives Test. The name must not be empty, which holds
    /// here because every caller passes fixed names.
    /// </summary>
    private static string Title(string name) => char.ToUpperInvariant(name[0]) + name[1..];

    /// <summary>A rule line such as <c>test:</c> or <c>test: build</c>, but not a <c>test := …</c> assignment.</summary>
    private static Regex MakeTarget(string target) =>
        new($@"^{target}\s*:(?!=)", RegexOptions.Multiline);
}

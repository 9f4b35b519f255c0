using System.Reflection;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Core.Runs.CommandLine.Services;

/// <summary>
/// Writes ~/.local/bin/cerberus: a sh script that hands its arguments to this Cerberus.
/// </summary>
internal sealed class CommandLineToolInstaller(string userProfile, string? executablePath) : ICommandLineToolInstaller
{
    // The script's second line; the version after it is what a later install compares against.
    private const string VersionMarker = "# cerberus-version: ";

    /// <summary>
    /// Linux, or a macOS app bundle; a macOS development build has no bundle for the command to
    /// reach.
    /// </summary>
    public bool IsSupported => !string.IsNullOrEmpty(executablePath)
        && (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() && executablePath.Contains(".app/Contents/MacOS/"));

    public async Task<string> InstallAsync(CancellationToken ct = default)
    {
        if (!IsSupported)
            throw new CommandLineToolRefusedException("The cerberus command can only be installed from an installed Cerberus on Linux or macOS.");

        var target = Path.Combine(userProfile, ".local", "bin", "cerberus");
        var version = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0);
        if (CommandLineToolUpdater.IsDowngradeDisabled && await InstalledVersionAsync(target, ct) is { } installed && installed > version)
            throw new CommandLineToolRefusedException(
                $"{target} belongs to a newer Cerberus ({installed}) than this one ({version}), so it was left as it is.");

        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var script = $"#!/bin/sh\n{VersionMarker}{version}\nexec {Command()} \"$@\"\n";
        await File.WriteAllTextAsync(target, script, ct);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        return target;
    }

    // Run through the dotnet host (`dotnet Cerberus.dll`), the process path is dotnet itself, so
    // the program's own assembly goes after it.
    private string Command()
    {
        var program = ShellQuoting.Quote(executablePath!);
        return Path.GetFileNameWithoutExtension(executablePath) == "dotnet"
            && Assembly.GetEntryAssembly()?.Location is { Length: > 0 } assembly
                ? program + " " + ShellQuoting.Quote(assembly)
                : program;
    }

    private static async Task<Version?> InstalledVersionAsync(string target, CancellationToken ct)
    {
        if (!File.Exists(target))
            return null;
        var line = (await File.ReadAllLinesAsync(target, ct)).FirstOrDefault(l => l.StartsWith(VersionMarker, StringComparison.Ordinal));
        return Version.TryParse(line?[VersionMarker.Length..], out var installed) ? installed : null;
    }
}

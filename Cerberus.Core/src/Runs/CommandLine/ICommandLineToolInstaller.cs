namespace Cerberus.Core.Runs.CommandLine;

/// <summary>
/// Installs what the `cerberus` command relays to. Platform-specific by nature: on
/// macOS the shell command depends on a framework the app bundle ships, so installing
/// it from a development build would leave a command that cannot reach the app at all.
/// </summary>
public interface ICommandLineToolInstaller
{
    /// <summary>False where the app is not a real install to point the shell command at.</summary>
    bool IsSupported { get; }

    /// <summary>The command installed, or the reason it could not be.</summary>
    Task<string> InstallAsync(CancellationToken ct = default);
}

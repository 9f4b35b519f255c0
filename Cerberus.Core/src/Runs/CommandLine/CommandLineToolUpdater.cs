namespace Cerberus.Core.Runs.CommandLine;

/// <summary>
/// Guards the installed `cerberus` command against being pointed back at an older Cerberus.
/// </summary>
public static class CommandLineToolUpdater
{
    private static volatile bool _downgradeDisabled;

    /// <summary>
    /// True once this process has said it must not replace a command that a newer Cerberus
    /// installed.
    /// </summary>
    public static bool IsDowngradeDisabled => _downgradeDisabled;

    /// <summary>For the rest of this process, a command installed by a newer version is left as it is.</summary>
    public static void DisableDowngradeOnThisProcess() => _downgradeDisabled = true;
}

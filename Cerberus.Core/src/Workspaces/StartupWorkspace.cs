namespace Cerberus.Core.Workspaces;

/// <summary>
/// Which workspace a standalone window opened for — its argv, one place, so the spawner and
/// the window that reads its own command line agree on the flag instead of each hardcoding it.
/// </summary>
public sealed record StartupWorkspace(Guid? WorkspaceId)
{
    private const string Argument = "--workspace";

    /// <summary>The extra launcher arguments for a window that starts on this workspace.</summary>
    public static string ArgumentsFor(Guid workspaceId) => $"{Argument} {workspaceId}";

    /// <summary>
    /// Reads the startup workspace off a window's own arguments; none — or a malformed id —
    /// means the window starts on the picker.
    /// </summary>
    public static StartupWorkspace Parse(IReadOnlyList<string> args)
    {
        // Stops one short of the end because the flag needs a following value; a trailing
        // "--workspace" is ignored, and with fewer than two args the loop never runs.
        for (var i = 0; i < args.Count - 1; i++)
        {
            // First flag followed by a valid Guid wins; a malformed id after one flag does not
            // stop a later flag from matching.
            if (args[i] == Argument && Guid.TryParse(args[i + 1], out var id))
                return new StartupWorkspace(id);
        }

        // The cast picks the nullable record constructor, meaning the window starts on the picker.
        return new StartupWorkspace((Guid?)null);
    }
}

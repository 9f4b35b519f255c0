namespace Cerberus.Components.Worktrees;

/// <summary>
/// Where the worktree windows are addressed: one window per worktree, not one
/// screen that changes behind a selector.
/// </summary>
public static class WorktreeRoutes
{
    /// <summary>
    /// The changes screen for one worktree.
    /// </summary>
    public static string Changes(Guid worktreeId) => $"/worktrees/{worktreeId}/changes";

    /// <summary>
    /// The checks screen for one worktree.
    /// </summary>
    public static string Checks(Guid worktreeId) => $"/worktrees/{worktreeId}/checks";
}

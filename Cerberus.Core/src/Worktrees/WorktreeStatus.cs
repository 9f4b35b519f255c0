namespace Cerberus.Core.Worktrees;

/// <summary>
/// Worktree lifecycle states
/// </summary>
public enum WorktreeStatus
{
    /// <summary>Worktree is active and ready for work</summary>
    Active,

    /// <summary>No changes yet, ready for work</summary>
    Idle,

    /// <summary>Has uncommitted or unmerged changes</summary>
    HasChanges,

    /// <summary>Has merge conflicts</summary>
    HasConflicts,

    /// <summary>Changes have been merged</summary>
    Merged,

    /// <summary>Marked for deletion</summary>
    Deleted
}

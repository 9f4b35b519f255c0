namespace Cerberus.Core.Orchestration;

public enum PrepareOutcome
{
    /// <summary>The task branch now contains the session and can be reviewed.</summary>
    Ready,

    /// <summary>The draft has uncommitted files. Committing them is the caller's decision,
    /// so nothing is committed silently behind someone's back.</summary>
    Uncommitted,

    /// <summary>
    /// The session branch could not be merged into the task branch; the task cannot be reviewed
    /// until that is resolved.
    /// </summary>
    Conflicted,
    Failed,
}

public enum LandOutcome
{
    /// <summary>The task branch is in the session branch, and the session branch is home.</summary>
    Landed,

    /// <summary>The session branch had moved since the task was prepared. The task branch
    /// needs another preparation before it can land.</summary>
    SessionBranchMoved,

    /// <summary>
    /// Any failure that is neither a move of the session branch nor a successful land.
    /// </summary>
    Failed,
}

/// <summary>
/// The Git operations of landing work, free of any orchestration rules.
///
/// One implementation per provider keeps Cerberus from caring whether a change goes home
/// as a pull request, a merge request or a local merge, which is what <c>SessionLanding</c>
/// promises.
/// </summary>
public interface ISessionBranches
{
    /// <summary>A session branch name from the session's own name, and checked against the
    /// repository rather than against memory of what was made elsewhere before: another
    /// tool may have taken the name.</summary>
    Task<string> ChooseSessionSlugAsync(IReadOnlyList<string> repoPaths, string sessionName, CancellationToken ct = default);

    /// <summary>
    /// Makes <paramref name="sessionBranch"/> part of <paramref name="taskWorktreePath"/>'s
    /// history: the preparation step. Never pushes.
    /// </summary>
    Task<PrepareResult> PrepareAsync(string taskWorktreePath, string sessionBranch, CancellationToken ct = default);

    /// <summary>
    /// Brings <paramref name="taskBranch"/> into the session branch of
    /// <paramref name="sessionWorktreePath"/>. Never pushes.
    ///
    /// Refuses, without moving the session branch, if it gained a commit since the task
    /// was prepared — work that passed on only part of what exists would land under a
    /// passed label.
    /// </summary>
    Task<LandResult> LandAsync(string sessionWorktreePath, string taskBranch, CancellationToken ct = default);

    /// <summary>What a task branch holds, against the session branch the work is checked
    /// out from. The committed tree only: it is what review reads.</summary>
    Task<string> DiffAsync(string taskWorktreePath, string sessionBranch, CancellationToken ct = default);
}

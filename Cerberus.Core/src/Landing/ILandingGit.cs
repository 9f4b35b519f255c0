/*
 * Git steps for landing a session's branch: finding the remote for a base branch (null when none),
 * pushing, merging locally, checking whether a branch is on another, and deleting a merged branch.
 */
namespace Cerberus.Core.Landing;

public interface ILandingGit
{
    Task<(string Name, string Url)?> FindRemoteAsync(string repoPath, string baseBranch, CancellationToken ct = default);

    Task<GitStepResult> PushAsync(string worktreePath, string remote, string branch, CancellationToken ct = default);

    Task<GitStepResult> MergeLocallyAsync(string repoPath, string baseBranch, string branch, string message, CancellationToken ct = default);

    Task<bool> IsOnBranchAsync(string repoPath, string branch, string onto, CancellationToken ct = default);

    Task<bool> DeleteMergedBranchAsync(string sessionWorktreePath, string branch, CancellationToken ct = default);
}

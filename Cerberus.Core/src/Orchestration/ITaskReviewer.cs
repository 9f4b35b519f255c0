namespace Cerberus.Core.Orchestration;

public enum ReviewVerdict
{
    /// <summary>
    /// Only Approved lets a round move on to landing; the other verdicts stop it.
    /// </summary>
    Approved,
    ChangesRequested,

    /// <summary>
    /// There was nothing to review. For example an agent that finished without work,
    /// or a provider that could not be run. Worth a sentence, not a green mark.
    /// </summary>
    NotReviewed,
}

/// <summary>
/// Reads diffs from repository history and judges them.
///
/// Lives here rather than beside the diff view: the orchestration layer asks about
/// changes that are not on disk yet, and the project service reads only the worktree.
/// </summary>
public interface ITaskReviewer
{
    /// <summary>One round. The caller owns what to do with the verdict and how many
    /// rounds are allowed, so the cap lives in one place instead of being a side effect
    /// of how this happens to be called.</summary>
    Task<TaskReview> ReviewAsync(ReviewRequest request, CancellationToken ct = default);
}

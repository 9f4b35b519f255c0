namespace Cerberus.Core.Runs.Inbox;

/// <summary>
/// The request/result pair that lets an agent operating inside a workspace ask the
/// running Cerberus for more work.
///
/// Lives under the workspace's own metadata rather than anywhere centrally: two windows
/// open on two workspaces could otherwise both claim a request, and the result would
/// come back empty for both.
/// </summary>
public interface IDispatchInbox
{
    /// <summary>Called at workspace open, so an agent finding the folder missing does
    /// not have to care whether this is a new workspace or an old one.</summary>
    void EnsureFolders();

    /// <summary>
    /// Removes this project's request file from the pending folder if it is still there,
    /// and says whether it was.
    ///
    /// Used when the app gives up on a request on its own — one no planning project listens
    /// for — so the request cannot be claimed afterwards and left with no result.
    /// Best-effort like the rest of the inbox, with the same caveat: a watcher that has
    /// already read the file has already acted, and returning true does not change that.
    /// </summary>
    bool TryWithdraw(Guid id);

    /// <summary>
    /// Normally written by an agent inside the workspace rather than by the app.
    /// </summary>
    Task WriteRequestAsync(DispatchRequest request, CancellationToken ct = default);

    /// <summary>
    /// Lists unclaimed requests; a listed request may still be claimed by another window before
    /// TryClaim.
    /// </summary>
    Task<IReadOnlyList<DispatchRequest>> PendingAsync(CancellationToken ct = default);

    /// <summary>
    /// Moves a request into the processing folder before the watcher dispatches it.
    ///
    /// The move is the claim. A second process reading the same folder sees the file
    /// gone and skips it, instead of opening a second terminal for the same project.
    /// Returns false if someone else beat us to it, or if the file has already gone.
    /// </summary>
    bool TryClaim(Guid id);

    /// <summary>
    /// Writes the answer where the awaiting agent is polling for it.
    /// </summary>
    Task WriteResultAsync(Guid id, DispatchResult result, CancellationToken ct = default);

    /// <summary>
    /// Null while no result has been written yet, which is what a polling agent sees meanwhile.
    /// </summary>
    Task<DispatchResult?> ReadResultAsync(Guid id, CancellationToken ct = default);

    /// <summary>
    /// Deletes request and result files that nobody collected.
    ///
    /// An agent is normally waiting for its answer, but one that has crashed or been
    /// stopped is not — and a result left behind would be answered with to some later
    /// agent that happened to reuse the filename.
    /// </summary>
    void RemoveExpired(TimeSpan age);
}

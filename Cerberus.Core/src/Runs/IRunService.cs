using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;

namespace Cerberus.Core.Runs;

/// <summary>
/// Runs are sessions of kind Run; every read goes through the same store the Runs page lists from.
/// </summary>
public interface IRunService
{
    /// <summary>
    /// Dispatches a run. Returns once it is queued and its workspace exists — launching
    /// the agent happens in the background.
    /// </summary>
    Task<Session> DispatchAsync(RunRequest request, CancellationToken ct = default);

    /// <summary>Every run in the workspace, newest first.</summary>
    Task<IReadOnlyList<RunSummary>> GetRunsAsync(CancellationToken ct = default);

    /// <summary>
    /// One run, by id.
    ///
    /// Found through <see cref="ISessionManager"/>, the same store the Runs page lists
    /// from — read back by id alone, so notifications and other producers that only
    /// hold a <see cref="Guid"/> render the same summary as the page rather than
    /// constructing a thin one-off. Throws for an id that is not a run.
    /// </summary>
    Task<RunSummary> GetRunAsync(Guid runId, CancellationToken ct = default);

    /// <summary>Sends a run back to its agent.</summary>
    Task ReopenAsync(Guid runId, string message, CancellationToken ct = default);

    /// <summary>
    /// Takes a finished run to a plan.
    ///
    /// The run keeps everything it did — the who/what/where/model — because that is the
    /// experience of the work, which the plan can reproduce but cannot replace. What
    /// changes is who decides when it is done: the plan's finalisation and trigger gate
    /// it, so a promoted run no longer participates in run lifecycle or landing.
    ///
    /// Sent to planning rather than started as work, so the plan's own gates are the ones
    /// it is judged against.
    /// </summary>
    Task<PlanSeed> PromoteAsync(Guid runId, CancellationToken ct = default);
}

/*
 * Reads and writes the active workspace's plans, and attaches what a plan drives: the conversation
 * its planning chat runs in and the tasks it covers.
 */
namespace Cerberus.Core.Plans;

public interface IPlanService
{
    /// <summary>Loads plans for the active workspace.</summary>
    Task<IReadOnlyList<CerberusPlan>> LoadPlansAsync(CancellationToken ct = default);

    Task<CerberusPlan> CreatePlanAsync(CreatePlanRequest request, CancellationToken ct = default);

    Task UpdatePlanAsync(CerberusPlan plan, CancellationToken ct = default);

    /// <summary>
    /// Records the conversation a plan's planning chat runs in.
    /// </summary>
    Task SetPlanningConversationAsync(
        Guid planId,
        Guid conversationId,
        CancellationToken ct = default);

    Task DeletePlanAsync(Guid planId, CancellationToken ct = default);

    /// <summary>
    /// Filters on the PlanStatus value, one of Draft, Planning, Finalized, InProgress or Completed.
    /// </summary>
    Task<IReadOnlyList<CerberusPlan>> GetPlansByStatusAsync(
        PlanStatus status,
        CancellationToken ct = default);

    Task<CerberusPlan> GetPlanAsync(Guid planId, CancellationToken ct = default);

    /// <summary>
    /// Takes any sequence of task ids, so a whole batch is linked to the plan in one call.
    /// </summary>
    Task LinkTasksToPlanAsync(
        Guid planId,
        IEnumerable<Guid> taskIds,
        CancellationToken ct = default);
}

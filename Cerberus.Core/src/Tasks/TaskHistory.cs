namespace Cerberus.Core.Tasks;

/// <summary>Who moved a task, and why.</summary>
public sealed record TaskChangeSource(TaskActor Actor, string? AgentName = null, string? Reason = null)
{
    /// <summary>
    /// A move made by a person carries no agent name.
    /// </summary>
    public static TaskChangeSource Person(string? reason = null)
        => new(TaskActor.Person, null, reason);
}

/// <summary>Derived from the ledger rather than stored, so the list of Done tasks and the record of how
/// they landed cannot drift apart.</summary>
public static class TaskLanding
{
    /// <summary>The settling Done move for each task, where one is recorded.</summary>
    public static IReadOnlyDictionary<Guid, TaskStatusChange> LandedChanges(IEnumerable<TaskStatusChange> history)
        => history
            .Where(change => change.To == TaskStatus.Completed)
            .GroupBy(change => change.TaskId)
            .Select(changes => changes.MaxBy(change => change.Sequence)!)
            .Where(change => change.Actor == TaskActor.Cerberus)
            .ToDictionary(change => change.TaskId);
}

/// <summary>One recorded move of a task from one status to another.</summary>
public sealed class TaskStatusChange
{
    /// <summary>
    /// Sequence, not At, orders moves; two changes with the same timestamp still sort
    /// deterministically.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid TaskId { get; init; }
    public Guid WorkspaceId { get; init; }
    /// <summary>
    /// Null when there was no prior status, as for the first recorded move.
    /// </summary>
    public TaskStatus? From { get; init; }
    public TaskStatus To { get; init; }
    public DateTime At { get; init; }
    public long Sequence { get; init; }
    public TaskActor Actor { get; init; }
    public string? AgentName { get; init; }
    public string? Reason { get; init; }
}

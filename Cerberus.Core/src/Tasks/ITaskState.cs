namespace Cerberus.Core.Tasks;

public enum TaskStatus
{
    /// <summary>
    /// A task starts here and moves on only through ChangeStatusAsync or an agent reconciliation.
    /// </summary>
    Pending,
    /// <summary>
    /// Set by PickUpAsync, which also records who picked the task up.
    /// </summary>
    InProgress,

    /// <summary>
    /// Work is done and waiting on review and checks, or waiting on a person to land it.
    /// Distinct from a person's discussion.
    /// </summary>
    InReview,

    /// <summary>
    /// Terminal for the task; reopening goes through ReopenAsync, not a status edit.
    /// </summary>
    Completed,
    /// <summary>
    /// Parked by a person; an agent does not unblock it on its own.
    /// </summary>
    Blocked,
}

public enum TaskPriority
{
    /// <summary>
    /// Listed lowest first, so comparing the values orders by urgency.
    /// </summary>
    Low,
    Normal,
    High,
    Critical,
}

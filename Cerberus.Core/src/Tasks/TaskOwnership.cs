namespace Cerberus.Core.Tasks;

/// <summary>Whether an agent holds a task, so a person cannot move it under the agent.</summary>
public static class TaskOwnership
{
    /// <summary>True while an assigned agent works the task or has it in review.</summary>
    public static bool IsAgentOwned(CerberusTask task) =>
        task is { AssignedAgentId: not null, Status: TaskStatus.InProgress or TaskStatus.InReview };
}

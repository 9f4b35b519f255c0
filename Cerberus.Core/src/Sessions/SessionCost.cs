using Cerberus.Core.Tasks;

namespace Cerberus.Core.Sessions;

public static class SessionCost
{
    // For one session, running or not: every agent's spend plus its review's.
    public static double Live(
        Guid sessionId,
        IEnumerable<AgentSession> agents,
        IEnumerable<CerberusTask> sessionTasks)
        => agents.Where(agent => agent.SessionId == sessionId).Sum(agent => agent.TotalCostUsd)
            + sessionTasks.Sum(task => task.ReviewCostUsd);

    // The same, but over the task list an assignment run passed in rather than
    // the ones on a session's TaskIds.
    public static double LiveForTasks(
        IEnumerable<AgentSession> agents,
        IReadOnlyCollection<CerberusTask> tasks)
    {
        // An agent with no assigned task adds nothing here, though Live would count it.
        var ids = tasks.Select(task => task.Id).ToHashSet();
        return agents.Where(agent => agent.AssignedTaskId is { } id && ids.Contains(id))
                  .Sum(agent => agent.TotalCostUsd)
            + tasks.Sum(task => task.ReviewCostUsd);
    }

    /// <summary>
    /// What this session has spent. Landed repos carry their settled totals, and the
    /// live attempts belong to tasks on repos that have not landed.
    /// </summary>
    public static double Of(
        Session session,
        IEnumerable<AgentSession> agents,
        IEnumerable<CerberusTask> sessionTasks)
    {
        var landed = session.Repos.Where(repo => repo.Landing is not null).ToList();
        // Run sessions and sessions with nothing landed are always priced live, even when some
        // repos carry landing totals.
        if (landed.Count == 0 || session.Kind == SessionKind.Run)
            return Live(session.Id, agents, sessionTasks);

        var landedIds = landed.Select(repo => repo.ProjectId).ToHashSet();
        // A task with no target project counts as live, so its spend is never dropped.
        var liveTasks = sessionTasks
            .Where(task => task.TargetProjectId is not { } target || !landedIds.Contains(target))
            .ToList();
        // Landed repos add their settled totals, and the agents are first limited to this session,
        // so an agent only counts once through a task that has not landed.
        return landed.Sum(repo => repo.Landing!.Totals.CostUsd)
            + LiveForTasks(agents.Where(agent => agent.SessionId == session.Id), liveTasks);
    }
}

namespace Cerberus.Core.Tasks;

/// <summary>
/// Dependency bookkeeping for tasks, kept out of <see cref="CerberusTask"/> so the rules are in one place and
/// testable without constructing repositories.
///
/// The readiness rule is the whole of the workflow's "+ Add dependency" link: a task is held back until every
/// task it depends on is Completed.
/// </summary>
public static class TaskReadiness
{
    /// <summary>Every dependency of <paramref name="task"/> is Completed, so the supervisor may claim it.</summary>
    public static bool IsReady(CerberusTask task, IReadOnlyCollection<CerberusTask> tasks)
        => WaitingOn(task, tasks).Count == 0;

    /// <summary>
    /// The prerequisites that are still outstanding, in the order they were declared — non-empty only when the
    /// task is waiting on someone else. Dependencies that no longer resolve (deleted, or a workspace reload) are
    /// ignored rather than blocking forever.
    /// </summary>
    public static IReadOnlyList<CerberusTask> WaitingOn(CerberusTask task, IReadOnlyCollection<CerberusTask> tasks)
    {
        // Short-circuit so the common case skips building the lookup.
        if (task.DependsOn.Count == 0)
        {
            return Array.Empty<CerberusTask>();
        }

        // ToDictionary throws on duplicate ids, so the task list must hold each task once.
        var byId = tasks.ToDictionary(t => t.Id);
        return task.DependsOn
            .Select(id => byId.GetValueOrDefault(id))
            .OfType<CerberusTask>()
            .Where(prerequisite => prerequisite.Status != TaskStatus.Completed)
            .ToList();
    }

    /// <summary>
    /// Explains why a proposed set of dependencies is not allowed, or returns <c>null</c> when it is. The hint
    /// the picker shows is literally this string, so it should say something a person can act on.
    /// </summary>
    public static string? Validate(CerberusTask task, IReadOnlyList<Guid> dependsOn, IReadOnlyCollection<CerberusTask> tasks)
    {
        // Checks run in the order given and stop at the first problem, so the picker shows one
        // reason at a time.
        var byId = tasks.ToDictionary(t => t.Id);

        foreach (var id in dependsOn)
        {
            if (id == task.Id)
            {
                return $"'{task.Title}' cannot depend on itself.";
            }

            if (!byId.TryGetValue(id, out var prerequisite))
            {
                // Unlike WaitingOn, a dangling id is rejected here; it is only tolerated once
                // already saved.
                return "One of those tasks no longer exists.";
            }

            if (prerequisite.TargetProjectId != task.TargetProjectId)
            {
                return $"'{prerequisite.Title}' is in {prerequisite.TargetProjectName ?? "another repo"}, and a task can only depend on tasks in its own repo.";
            }

            // Adding task -> prerequisite closes a loop exactly when the prerequisite already
            // reaches this task. Example: B depends on A; proposing A depends on B finds A in B's
            // chain and is refused.
            if (Reaches(prerequisite, task.Id, byId))
            {
                return $"'{prerequisite.Title}' already waits on '{task.Title}', so depending on it would make a loop.";
            }
        }

        return null;
    }

    /// <summary>Whether <paramref name="from"/> can reach <paramref name="target"/> through its own dependencies.</summary>
    private static bool Reaches(CerberusTask from, Guid target, IReadOnlyDictionary<Guid, CerberusTask> byId)
    {
        // Marks ids already queued so diamonds and existing cycles in the data are walked once and
        // the search always ends.
        var seen = new HashSet<Guid>();
        var pending = new Stack<CerberusTask>([from]);

        while (pending.TryPop(out var current))
        {
            foreach (var id in current.DependsOn)
            {
                if (id == target)
                {
                    return true;
                }

                // Ids that no longer resolve are skipped rather than treated as a path.
                if (seen.Add(id) && byId.TryGetValue(id, out var next))
                {
                    pending.Push(next);
                }
            }
        }

        return false;
    }
}

/*
 * Sorts one repo of a session into a landing state from its landing record, its branch and the
 * session tasks that target its project.
 */
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;

namespace Cerberus.Core.Landing;

public static class RepoLanding
{
    public static RepoLandingState StateOf(SessionRepo repo, IEnumerable<CerberusTask> sessionTasks)
    {
        if (repo.Landing is not null) return RepoLandingState.Landed;
        if (repo.BranchName is null) return RepoLandingState.NotStarted;

        var tasks = sessionTasks.Where(task => task.TargetProjectId == repo.ProjectId).ToList();
        // Ready needs at least one matching task, with every one completed and no agent assigned;
        // a repo with no matching tasks stays Working.
        var settled = tasks.Count > 0 && tasks.All(task =>
            task.Status == Tasks.TaskStatus.Completed && task.AssignedAgentId is null);

        return settled ? RepoLandingState.Ready : RepoLandingState.Working;
    }
}

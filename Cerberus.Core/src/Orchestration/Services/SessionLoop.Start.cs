using Cerberus.Core.Agents;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Worktrees;
using Microsoft.Extensions.Logging;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Orchestration.Services;

internal sealed partial class SessionLoop
{
	// Puts an agent on a ready task: a run's own agent when it can carry on,
	// otherwise a fresh one in the task's worktree, cut from the session branch
	// under a branch name nobody in taken holds. Returns the task's branch, or
	// null when nothing started.
	async Task<string?> StartTaskAsync(Session session, CerberusTask task, IReadOnlyList<CerberusTask> all, List<string> taken)
	{
		var repo = session.RepoFor(task.TargetProjectId);
		if (repo?.BranchName is not { } sessionBranch || repo.BranchSlug is not { } sessionSlug)
		{
			await NotStartedAsync(task, NoSessionBranch);
			return null;
		}

		try
		{
			if (await TryContinueRunAgentAsync(session, task))
			{
				await SpendPendingMessageAsync(task);
				return task.BranchName;
			}

			// A worktree left by an earlier attempt is worked in again, so its commits are kept;
			// the agent is told to look at them first.
			var earlier = task.WorktreeId is { } worktreeId
				&& await _s.Worktrees.GetWorktreeAsync(worktreeId) is { Status: not WorktreeStatus.Deleted } previous
				&& Directory.Exists(previous.Path)
					? previous
					: null;
			var taskSlug = SessionBranches.ChooseTaskSlug(task.Title, task.Id, sessionSlug, taken);
			var branch = earlier?.Branch ?? $"cerberus/{sessionSlug}/{taskSlug}";

			var plan = task.SourcePlanId is { } planId && await _s.Plans.GetPlanAsync(planId) is { } found
				? new PlanReference(found.Title, found.FilePath)
				: null;
			var prerequisites = all.Where(t => task.DependsOn.Contains(t.Id)).ToList();
			var prompt = TaskPrompt.First(task, branch, plan, prerequisites,
				await LastBlockedReasonAsync(task.Id), earlier is not null);
			// A reopened task's message goes beside the task, for the fresh agent to work from.
			if (task.PendingMessage is { } message)
				prompt += Environment.NewLine + "It was reopened with this request: " + message + Environment.NewLine;

			// The agent service cuts the worktree, starts the agent with the host tools and marks
			// the task in progress.
			var agent = await _s.Agents.CreateAgentForTaskAsync(new TaskAgentRequest(
				session.Id, session.Name, sessionSlug, task, taskSlug, session.Name, sessionBranch, prompt,
				session.Kind == SessionKind.Run));
			await _s.Sessions.AddAgentAsync(session.Id, agent.Id);
			await SpendPendingMessageAsync(task);

			return (await _s.Tasks.GetTaskAsync(task.Id))?.BranchName ?? branch;
		}
		catch (AgentLimitReachedException)
		{
			// Another session took the last slot; the task waits for the next freed one.
			return null;
		}
		catch (Exception ex)
		{
			_s.Logger.LogWarning(ex, "Task {TaskId} in session {SessionId} could not start", task.Id, _sessionId);
			await NotStartedAsync(task, "It could not start: " + ex.Message);
			return null;
		}
	}

	// Blocks a task that could not start, without scheduling again: the pass
	// that tried it is still handing out the rest.
	Task NotStartedAsync(CerberusTask task, string reason)
		=> _s.Tasks.ReconcileAgentStatusAsync(task.Id, TaskStatus.Blocked, true,
			new TaskChangeSource(TaskActor.Cerberus, null, reason));

	// A reopened task's message is spent once its agent has been handed it.
	async Task SpendPendingMessageAsync(CerberusTask task)
	{
		if (task.PendingMessage is not null)
			await _s.Tasks.ClearPendingMessageAsync(task.Id);
	}
}

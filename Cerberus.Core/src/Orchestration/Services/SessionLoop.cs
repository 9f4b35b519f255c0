using System.Collections.Concurrent;
using System.Threading.Channels;
using Cerberus.Core.Agents;
using Cerberus.Core.ModelRoles;
using Cerberus.Core.Orchestration.Events;
using Cerberus.Core.Plans;
using Cerberus.Core.Runs.Events;
using Cerberus.Core.Settings;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;
using Cerberus.Core.Worktrees;
using Microsoft.Extensions.Logging;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Models;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Orchestration.Services;

/// <summary>
/// Everything that happens to one session, one event at a time: scheduling its
/// tasks, and checking, reviewing and landing the work its agents finish.
/// </summary>
internal sealed partial class SessionLoop : IAsyncDisposable
{
	// Two attempts. A third is not more likely to work than a second:
	// whatever the agent cannot do, a better prompt will not change.
	public const int MaxRounds = 2;

	// How often the loop asks whether a worktree's checks are still running
	// before it runs its own.
	static readonly TimeSpan CheckPoll = TimeSpan.FromSeconds(1);

	const string NoSessionBranch =
		"Its repo has no session branch in this session. Pause the session and start it again.";

	readonly Guid _sessionId;
	readonly SessionLoopServices _s;
	/// <summary>
	/// Shared with the owner of this loop: landing stages are visible outside it, which is why
	/// every change publishes a SessionOrchestrationChangedEvent.
	/// </summary>
	readonly ConcurrentDictionary<Guid, LandingStage> _stages;

	/// <summary>
	/// Only RunAsync reads, so the single-reader option holds; writers include background check and
	/// review runs on other threads.
	/// </summary>
	readonly Channel<LoopEvent> _events = Channel.CreateUnbounded<LoopEvent>(
		new UnboundedChannelOptions { SingleReader = true });
	readonly Task _run;
	readonly CancellationTokenSource _stopping = new();
	readonly List<Task> _checkRuns = [];
	/// <summary>
	/// Present only while a task's checks are pending; a ChecksDone for a task not in here is
	/// ignored.
	/// </summary>
	readonly ConcurrentDictionary<Guid, (Guid worktreeId, Guid repoId)> _checking = new();
	/// <summary>
	/// One live review per task, keyed by task, so a later review replaces an earlier one and
	/// OnReviewDoneAsync can match by run id.
	/// </summary>
	readonly ConcurrentDictionary<Guid, ReviewRun> _reviewing = new();
	readonly HashSet<Guid> _reviewed = []; // tasks whose review approved them, so landing again does not review them again
	readonly Dictionary<Guid, string> _waitingSends = []; // messages held until their agent stops running

	// Agents that asked for planning while still running: they are let go
	// once they stop, and what they finish is not landed.
	readonly HashSet<Guid> _planning = [];

	volatile bool _ended;

	/// <summary>
	/// Returns false once the loop has ended, because the writer is completed and TryWrite fails;
	/// the event is dropped.
	/// </summary>
	public bool Post(LoopEvent loopEvent) => _events.Writer.TryWrite(loopEvent);

	public SessionLoop(Guid sessionId, SessionLoopServices services,
		ConcurrentDictionary<Guid, LandingStage> stages, bool recovering)
	{
		_sessionId = sessionId;
		_s = services;
		_stages = stages;

		// The first event is posted before RunAsync starts, so it is always the first one handled.
		Post(recovering ? new Recover() : new ScheduleWork());
		_run = RunAsync();
	}

	/// <summary>True once the loop has stopped taking events.</summary>
	public bool HasEnded => _ended;

	void End()
	{
		_ended = true;
		_events.Writer.TryComplete();
	}

	async Task RunAsync()
	{
		// Yields before reading so the constructor, which starts this task, returns to its caller
		// before the first event is handled on another continuation.
		await Task.Yield();

		await foreach (var loopEvent in _events.Reader.ReadAllAsync())
		{
			var keepRunning = true;
			try
			{
				keepRunning = await HandleAsync(loopEvent);
			}
			catch (Exception ex)
			{
				// One bad event has no business ending the machinery for
				// the session: the next observation repairs the picture.
				_s.Logger.LogError(ex, "Session {SessionId} failed handling {Event}",
					_sessionId, loopEvent.GetType().Name);
			}
			finally
			{
				// Pause and Drain callers wait on Done whatever happened; a Reopen that reached
				// here without a result failed in handling, so its waiter gets an exception rather
				// than waiting forever.
				if (loopEvent is PauseSession pause)
					pause.Done.TrySetResult();
				else if (loopEvent is Drain drain)
					drain.Done.TrySetResult();
				else if (loopEvent is Reopen reopen)
					reopen.Handled.TrySetException(
						new InvalidOperationException("The run's loop failed to reopen it."));
			}

			// A handler returning false ends the loop: the writer is completed, and the foreach
			// drains what was already queued before leaving.
			if (!keepRunning)
				End();
		}

		// End anyone still waiting on the queue rather than leaving them
		// to time out.
		while (_events.Reader.TryRead(out var left))
		{
			// Waiters on events that never ran are released here: Drain and Pause complete
			// normally, and a Reopen reports false, meaning it was not reopened.
			if (left is Drain unblocked)
				unblocked.Done.TrySetResult();
			if (left is PauseSession pauseLeft)
				pauseLeft.Done.TrySetResult();
			if (left is Reopen reopenLeft)
				reopenLeft.Handled.TrySetResult(false);
		}
	}

	/// <summary>
	/// Events with no handler here, such as Drain, return true, so handling them only releases
	/// their waiter in the finally block.
	/// </summary>
	Task<bool> HandleAsync(LoopEvent loopEvent) => loopEvent switch
	{
		ScheduleWork => ScheduleAsync(),
		Recover => RecoverAsync(),

		AgentChanged e => OnAgentChangedAsync(e.AgentId, e.State),
		TaskChanged e => OnTaskChangedAsync(e.TaskId, e.From, e.To),
		PlanningNeeded e => OnPlanningNeededAsync(e.TaskId, e.Reason, e.Findings),
		Finished e => OnFinishedAsync(e.TaskId, e.Summary),
		ChecksDone e => OnChecksDoneAsync(e.TaskId, e.Results),
		ReviewDone e => OnReviewDoneAsync(e.TaskId, e.RunId, e.Review),

		PauseSession => PauseAsync(),
		Reopen e => OnReopenAsync(e),

		_ => Task.FromResult(true)
	};

	Session? CurrentSession => _s.Sessions.GetSession(_sessionId);

	SessionRepo? RepoOf(CerberusTask task) => CurrentSession?.RepoFor(task.TargetProjectId);

	bool IsAlive(Guid agentId)
	{
		var agent = _s.Agents.GetSession(agentId);
		// An agent the agent service no longer knows counts as not alive.
		return agent is { State: var state } && state.IsLive();
	}

	// The most agents one session runs at once; more is limited first by the
	// shared machine capacity and then by what the scheduler finds ready.
	int PoolSize => Math.Max(_s.Settings.GetSettings<GeneralSettings>()?.MaxAgentsPerSession ?? 1, 1);

	static List<CerberusTask> SessionTasks(Session session, IReadOnlyList<CerberusTask> all)
		=> all.Where(t => session.TaskIds.Contains(t.Id)).ToList();

	// Starts a task for every free agent there is work waiting on, and for
	// nothing more than that. The loop runs this after anything that might
	// have freed an agent or cleared a dependency.
	async Task<bool> ScheduleAsync()
	{
		var session = CurrentSession;
		if (session is null || session.Status != SessionStatus.Running)
			return true;

		// One snapshot per pass: re-reading all tasks once per started task is
		// what made a lot of work slow to begin.
		var all = await _s.Tasks.LoadTasksAsync();
		var mine = SessionTasks(session, all);

		// Every task done and let go of: the session is complete.
		if (mine.Count > 0 && mine.All(t => t.Status == TaskStatus.Completed && t.AssignedAgentId is null))
		{
			await _s.Sessions.CompleteSessionAsync(_sessionId);
			// Returning false ends this loop once the session is complete.
			return false;
		}

		// Only assignments to live agents use up the pool; a task still held by a dead agent does
		// not take a slot.
		var current = mine.Count(t => t.AssignedAgentId is { } id && IsAlive(id));

		// How many this session may still take; none when the machine is full.
		// Whatever frees an agent posts ScheduleWork again, and the next pass
		// picks it up then.
		var slots = Math.Min(Math.Max(PoolSize - current, 0), _s.Capacity.Free);

		var ready = mine
			.Where(t => t.Status == TaskStatus.Pending && t.AssignedAgentId is null
				&& TaskReadiness.IsReady(t, all))
			.OrderByDescending(t => t.Priority)
			.ThenBy(t => t.CreatedAt)
			.Take(slots)
			.ToList();

		// Branches already taken in each worktree this session, counting the
		// ones handed out in this very pass.
		var taken = new Dictionary<Guid, List<string>>();
		foreach (var t in mine.Where(t => t.BranchName is not null))
			Taken(t).Add(t.BranchName!);

		foreach (var task in ready)
		{
			// Free is read again because each start takes machine capacity, which other sessions
			// share too.
			if (_s.Capacity.Free == 0)
				break; // everyone else in this pass waits for the next one

			// Taken(task) is passed so the new branch name avoids those already used in the same
			// worktree, including ones handed out earlier in this pass.
			var branch = await StartTaskAsync(session, task, all, Taken(task));
			if (branch is not null) // an unstartable task starts nobody, so its worktree stays free
				Taken(task).Add(branch);
		}

		return true;

		// The list of branch names already in use in the task's worktree.
		List<string> Taken(CerberusTask task)
		{
			// Tasks with no target project share one list under the empty Guid.
			var key = task.TargetProjectId ?? Guid.Empty;
			// Creates and stores an empty list the first time a worktree is seen, so later Adds
			// land in the dictionary.
			return taken.TryGetValue(key, out var names) ? names : taken[key] = [];
		}
	}

	// Hands a task back to the run's own agent, which already worked on it:
	// a review is sent back to the agent that did the work, rather than to a
	// stranger. Returns false when there is no such agent, and the task goes
	// to a fresh one as before.
	async Task<bool> TryContinueRunAgentAsync(Session session, CerberusTask task)
	{
		// Only run sessions continue an agent, and only their most recent one.
		if (session.Kind != SessionKind.Run || AgentToContinue(session) is not { } previous)
			return false;

		// A reopened task's reason arrives where it cannot be missed; resuming
		// carries the message in a different shape.
		var prompt = task.PendingMessage is { } message
			? TaskPrompt.Reopened(message)
			: await ResumedPromptAsync(task);

		// Cerberus cannot watch a process that has closed. If the agent died
		// anyway, this task is handed to a fresh one like any other.
		try
		{
			await _s.Agents.ContinueAgentForTaskAsync(new TaskAgentContinuation(
				session.Id, session.Name, previous.Id, task, prompt));
			return true;
		}
		catch (AgentResumeException ex)
		{
			_s.Logger.LogWarning(ex, "Agent {AgentId} could not continue task {TaskId}; a fresh agent takes over",
				previous.Id, task.Id);
			return false;
		}
	}

	// The session's most recent agent, if it can be carried on from: one that
	// has stopped and still holds a conversation.
	AgentSession? AgentToContinue(Session session)
	{
		if (session.AgentIds.Count <= 0)
			return null;

		var agent = _s.Agents.GetSession(session.AgentIds[^1]);
		// A live or working agent is not continued; it is still busy or still owned elsewhere. A
		// run's agent ends Completed, which is the one it is carried on from.
		return agent is { State: SessionState.Completed or SessionState.Terminated or SessionState.Errored }
			&& HasConversation(agent)
			? agent
			: null;
	}

	// The agent records one conversation, even in a session that runs several,
	// so work is only handed back when there is one to hand back.
	static bool HasConversation(AgentSession agent)
		=> !string.IsNullOrWhiteSpace(agent.ProviderSessionId) || agent.Provider is not AgentModelProvider.ClaudeCode;

	// The text that sets a card with no reopen reason behind it working again:
	// Cerberus came back up, or a paused task moved on. Explaining a cancelled
	// tool call to the agent anyway would be worse than saying what happened.
	async Task<string> ResumedPromptAsync(CerberusTask task)
	{
		// The last move back to pending tells a pause, from in progress or in review, apart from a
		// restart.
		var paused = (await _s.Tasks.GetHistoryAsync(task.Id)).LastOrDefault(change => change.To == TaskStatus.Pending)
			?.From;

		return paused is TaskStatus.InProgress or TaskStatus.InReview
			? "The run was paused and has now resumed. Carry on from where you were. " +
				"When it is done and committed, call finish_task again."
			: "Cerberus was restarted while you worked on this task. Carry on from where you were. " +
				"When it is done and committed, call finish_task again.";
	}

	async Task<string?> LastBlockedReasonAsync(Guid taskId)
		=> (await _s.Tasks.GetHistoryAsync(taskId))
			.LastOrDefault(c => c.To == TaskStatus.Blocked)?.Reason;

	async Task<bool> OnAgentChangedAsync(Guid agentId, SessionState state)
	{
		// Whatever owned it, the agent is no longer planning once it stops working.
		var wasPlanning = !state.IsWorking() && _planning.Remove(agentId);

		var agent = _s.Agents.GetSession(agentId);
		// Stale events are dropped: the agent must still be assigned to the task and the task must
		// still point back to it.
		if (agent?.AssignedTaskId is not { } taskId
			|| await _s.Tasks.GetTaskAsync(taskId) is not { } task
			|| task.AssignedAgentId != agentId)
			return true;

		if (state == SessionState.Idle && wasPlanning)
		{
			await ReleasePlanningAgentAsync(task.Id, agentId);
			return true;
		}

		switch (state, task.Status)
		{
			case (SessionState.Idle, TaskStatus.InProgress):
			{
				// A message held by SendBackAsync while the agent was running is delivered now
				// that it is idle, instead of raising attention.
				if (_waitingSends.Remove(agentId, out var message))
				{
					await _s.Agents.SendMessageAsync(agentId, message);
					return true;
				}

				// The state in the event may be older than the agent's state now; if it is working
				// again, nothing is raised.
				if (agent.State.IsWorking())
					return true;

				// It may have stopped to ask something, which is not a failure:
				// someone is asked to look rather than the task being taken away.
				await _s.Runtime.RaiseAttentionAsync(agentId,
					AttentionType.NeedsClarification, agent.Name + " stopped without finishing its task. It may be waiting for an answer.");
				return true;
			}

			// The agent went away while it was working on the task or the task
			// was being landed: the task is blocked with the reason.
			case (SessionState.Terminated or SessionState.Errored, TaskStatus.InProgress or TaskStatus.InReview):
			{
				// Forgets checks, review and stage first so their late results cannot land a
				// blocked task.
				StopTracking(task.Id);
				var reason = state == SessionState.Errored
					? agent.Name + " errored" + (string.IsNullOrWhiteSpace(agent.LastError) ? string.Empty : ": " + agent.LastError)
					: agent.Name + " stopped";
				await _s.Tasks.ReconcileAgentStatusAsync(task.Id, TaskStatus.Blocked, true,
					new TaskChangeSource(TaskActor.Agent, agent.Name, reason));
				return await ScheduleAsync();
			}

			// Any other task status keeps its value and only lets the agent go, freeing its slot.
			case (SessionState.Terminated or SessionState.Errored, _):
				await _s.Tasks.ReconcileAgentStatusAsync(task.Id, task.Status, true,
					new TaskChangeSource(TaskActor.Agent, agent.Name, agent.Name + " stopped"));
				return await ScheduleAsync();
		}

		return true;
	}

	// A person reopening a task: the task is reopened and scheduled straight
	// away, and whoever asked is told whether that happened.
	async Task<bool> OnReopenAsync(Reopen reopen)
	{
		// A reopen on a paused or ended session answers false and changes nothing.
		if (_ended || CurrentSession is not { Status: SessionStatus.Running })
		{
			reopen.Handled.TrySetResult(false);
			return true;
		}

		try
		{
			await _s.Tasks.ReopenAsync(reopen.TaskId, reopen.Message);
		}
		catch (Exception ex)
		{
			// The caller sees the failure itself; the loop carries on.
			reopen.Handled.TrySetException(ex);
			return true;
		}

		reopen.Handled.TrySetResult(true);
		return await ScheduleAsync();
	}

	// A run's agent said its task needs planning first: what it found is
	// recorded, the task is blocked, and the run reports that it needs planning.
	async Task<bool> OnPlanningNeededAsync(Guid taskId, string reason, string findings)
	{
		// Only an in-progress task with an agent, in a run session, is moved to planning; anything
		// else is ignored.
		if (await _s.Tasks.GetTaskAsync(taskId) is not { Status: TaskStatus.InProgress, AssignedAgentId: { } agentId } task
			|| CurrentSession is not { Kind: SessionKind.Run } session)
			return true;

		var agentName = task.AssignedAgentName ?? "The agent";

		await _s.Tasks.RecordPlanningFindingsAsync(taskId, findings);
		await _s.Tasks.ReconcileAgentStatusAsync(taskId, TaskStatus.Blocked, false,
			new TaskChangeSource(TaskActor.Agent, agentName, $"Needs planning: {reason}"));
		await _s.Bus.PublishAsync(new RunFinishedEvent(session.Id, session.Name,
			RunFinish.NeedsPlanning));

		// An agent that has already stopped is let go now; one still running is
		// let go once it stops.
		if (_s.Agents.GetSession(agentId) is { State: SessionState.Idle })
			await ReleasePlanningAgentAsync(taskId, agentId);
		else
			_planning.Add(agentId);

		return true;
	}

	// Ends the agent behind a planning task now it has said what it found, and
	// lets its task go with it.
	async Task ReleasePlanningAgentAsync(Guid taskId, Guid agentId)
	{
		await _s.Agents.CompleteAgentAsync(agentId);

		// The task may have been moved on while the agent was being completed; only a
		// still-blocked task is released.
		if (await _s.Tasks.GetTaskAsync(taskId) is not { Status: TaskStatus.Blocked })
			return;

		await _s.Tasks.ReconcileAgentStatusAsync(taskId, TaskStatus.Blocked, true,
			new TaskChangeSource(TaskActor.Cerberus, null, "Released its agent"));
	}

	async Task<bool> OnTaskChangedAsync(Guid taskId, TaskStatus from, TaskStatus to)
	{
		if (CurrentSession is not { } session || !session.TaskIds.Contains(taskId))
			return true;

		// A task leaving blocked lets go of the agent it had, unless that
		// agent owns it.
		if (from == TaskStatus.Blocked && to is TaskStatus.Pending or TaskStatus.Completed
				&& await _s.Tasks.GetTaskAsync(taskId) is { AssignedAgentId: { } agentId } task
				&& !TaskOwnership.IsAgentOwned(task))
		{
			await _s.Tasks.ReconcileAgentStatusAsync(taskId, task.Status, true,
				new TaskChangeSource(TaskActor.Cerberus, null, "Released its agent"));

			if (IsAlive(agentId))
				await _s.Agents.StopSessionAsync(agentId);
		}

		// A person putting a task back to pending wants it run again in full:
		// the budget of "send it back two rounds" is spent, or it would come
		// straight back to blocked with nothing having changed.
		if (from == TaskStatus.Blocked && to == TaskStatus.Pending)
			await _s.Tasks.SetVerifyRoundsAsync(taskId, 0);

		return await ScheduleAsync();
	}

	// Picks a session back up after Cerberus was restarted: tasks whose agent
	// did not come back are blocked, and the rest carry on where they were.
	async Task<bool> RecoverAsync()
	{
		var session = CurrentSession;
		if (session is null)
			return false;

		var tasks = SessionTasks(session, await _s.Tasks.LoadTasksAsync());

		foreach (var task in tasks.Where(t => t.AssignedAgentId is not null))
		{
			var agentId = task.AssignedAgentId!.Value;

			// A task whose agent is gone is released; work in flight becomes blocked and other
			// statuses stay as they are.
			if (!IsAlive(agentId))
			{
				var status = task.Status is TaskStatus.InProgress or TaskStatus.InReview
					? TaskStatus.Blocked
					: task.Status;
				await _s.Tasks.ReconcileAgentStatusAsync(task.Id, status, true,
					new TaskChangeSource(TaskActor.Cerberus, null, (task.AssignedAgentName ?? "Its agent") + " did not come back after a restart"));
			}
			// Findings arrived before Cerberus went down: only releasing the
			// agent is left.
			else if (task.Status == TaskStatus.Blocked && task.PlanningFindings is not null)
				await ReleasePlanningAgentAsync(task.Id, agentId);
			// A landing lost to the restart would leave a task parked in
			// review: work finished and then forgotten.
			else if (task.Status == TaskStatus.InReview)
				await BeginLandingAsync(task.Id);
			else if (task.Status == TaskStatus.InProgress
				&& _s.Agents.GetSession(agentId) is { State: SessionState.Idle })
				await _s.Agents.SendMessageAsync(agentId,
					"Cerberus was restarted while you worked on this task. Carry on from where you were. " +
					"When it is done and committed, call finish_task again.");
		}

		return await ScheduleAsync();
	}

	// The session lets go of its work but leaves it resumable: the agents are
	// stopped and their tasks put back, so resuming is a start, not a re-setup.
	async Task<bool> PauseAsync()
	{
		// Nothing should be checking code once the agents working on it
		// have been stopped.
		await StopChecksAsync();

		if (CurrentSession is not { } session)
			return false;

		var tasks = SessionTasks(session, await _s.Tasks.LoadTasksAsync());

		foreach (var task in tasks.Where(t => t.AssignedAgentId is not null))
		{
			var agentId = task.AssignedAgentId!.Value;
			// Work in progress or in review goes back to pending; a finished or
			// blocked task keeps its status.
			var status = task.Status is TaskStatus.InProgress or TaskStatus.InReview ? TaskStatus.Pending : task.Status;

			// The task is released before its agent is stopped.
			StopTracking(task.Id);
			await _s.Tasks.ReconcileAgentStatusAsync(task.Id, status, true,
				new TaskChangeSource(TaskActor.Cerberus, null, session.Name + " was paused"));

			if (IsAlive(agentId))
				await EndAgentAsync(session, agentId);
		}

		// Pausing always ends this loop; resuming creates a new one.
		return false;
	}

	Task EndAgentAsync(Session? session, Guid agentId) => session is { Kind: SessionKind.Run }
		? _s.Agents.CompleteAgentAsync(agentId) // a run's agent is completed rather than stopped
		: _s.Agents.StopSessionAsync(agentId);

	// Forgets a task's in-memory handles.
	void StopTracking(Guid taskId)
	{
		_stages.TryRemove(taskId, out _);
		_checking.TryRemove(taskId, out _);

		if (_reviewing.TryRemove(taskId, out var reviewing))
			reviewing.Cancel();
		_reviewed.Remove(taskId);
	}

	// Cancels whatever the loop is waiting on, and stops the checks it started.
	async Task StopChecksAsync()
	{
		await _stopping.CancelAsync();
		// Every run catches cancellation and returns, so waiting here does not throw; they post
		// nothing once cancelled.
		await Task.WhenAll(_checkRuns);

		// Cancelling only stops the waiting; checks already started in a worktree are stopped
		// explicitly.
		foreach (var (taskId, checking) in _checking)
		{
			foreach (var check in await _s.CheckService.GetChecksAsync(checking.repoId))
				await _s.Checks.StopAsync(checking.worktreeId, check.Id);

			_checking.TryRemove(taskId, out _);
		}
	}

	public async ValueTask DisposeAsync()
	{
		// The loop is ended before awaiting it, or the reader would wait for events forever.
		End();
		await _run;
		// Runs after the loop finishes so no handler adds new check runs afterwards.
		await StopChecksAsync();
		_stopping.Dispose();
	}

	async Task<bool> OnFinishedAsync(Guid taskId, string summary)
	{
		if (await _s.Tasks.GetTaskAsync(taskId) is not { AssignedAgentId: { } agentId, Status: var taskStatus } task)
			return true;

		// An agent that asked for planning is not landed, whatever it finishes.
		if (_planning.Contains(agentId))
			return true;

		// Only work in progress is landed, or a blocked task whose agent is
		// still there to have finished it.
		var blocked = task.Status == TaskStatus.Blocked;
		// Uses the status read with the task; a blocked task lands only if its agent is still
		// alive to have done the work.
		if (taskStatus != TaskStatus.InProgress && !(blocked && IsAlive(agentId)))
			return true;

		// A blocked task's rounds were spent with it; finishing it starts the
		// verify budget over rather than landing the task as already at its
		// limit.
		if (blocked)
			await _s.Tasks.SetVerifyRoundsAsync(taskId, 0);

		var agentName = task.AssignedAgentName ?? "The agent";

		// Finishing supersedes whatever the last review said about this work.
		_reviewed.Remove(taskId);

		await _s.Tasks.RecordFinishAsync(taskId, summary);
		await _s.Tasks.ReconcileAgentStatusAsync(taskId, TaskStatus.InReview, false,
			new TaskChangeSource(TaskActor.Agent, agentName, agentName + " finished"));
		await BeginLandingAsync(taskId);

		return true;
	}

	// Catches the task's worktree up with the session branch, then runs the
	// checks, then the review. Catching up first means the checks and the
	// review both see the code that will land.
	async Task BeginLandingAsync(Guid taskId)
	{
		if (CurrentSession is not { } session || await _s.Tasks.GetTaskAsync(taskId) is not { } task)
			return;

		// Set before the worktree checks below, so a failure there still goes through BlockAsync,
		// which clears the stage.
		await SetStageAsync(taskId, LandingStage.CatchingUp);

		if (task.WorktreeId is not { } worktreeId
			|| await _s.Worktrees.GetWorktreeAsync(worktreeId) is not { } worktree)
		{
			await BlockAsync(task, "Its worktree is gone");
			return;
		}

		var repo = session.RepoFor(task.TargetProjectId);
		if (repo?.BranchName is not { } sessionBranch)
		{
			await BlockAsync(task, NoSessionBranch);
			return;
		}

		var prepared = await _s.Branches.PrepareAsync(worktree.Path, sessionBranch);
		switch (prepared.Outcome)
		{
			case PrepareOutcome.Uncommitted:
				// Uncommitted changes do not use up a round; conflicts do.
				await SendBackAsync(task, TaskPrompt.CommitFirst(prepared.Untracked), "It had uncommitted changes", countsRound: false);
				return;
			case PrepareOutcome.Conflicted:
				await SendBackAsync(task, TaskPrompt.Conflicted(prepared.ConflictedFiles, sessionBranch), "It conflicted with the session branch", countsRound: true);
				return;
			case PrepareOutcome.Failed:
				await BlockAsync(task, "Catching up with the session branch failed: " + prepared.Error);
				return;
		}

		// A repo with no checks goes straight on.
		if ((await _s.CheckService.GetChecksAsync(repo.ProjectId)).Count == 0)
		{
			await ReviewOrLandAsync(task, worktree.Path, []);
			return;
		}

		await SetStageAsync(taskId, LandingStage.RunningChecks);
		_checking[taskId] = (worktree.Id, repo.ProjectId);
		// Completed runs are pruned so the list only holds what StopChecksAsync has to wait for.
		_checkRuns.RemoveAll(run => run.IsCompleted);
		_checkRuns.Add(RunChecksAsync(taskId, worktree.Id));
	}

	// Waits for any checks already running in the worktree, then runs them all
	// and posts what they found.
	async Task RunChecksAsync(Guid taskId, Guid worktreeId)
	{
		IReadOnlyList<CheckResult> results;
		try
		{
			// Another run in the same worktree would share its files; this one waits for it.
			while (_s.Checks.IsRunningAny(worktreeId))
				await Task.Delay(CheckPoll, _stopping.Token);

			results = await _s.Checks.RunAllAsync(worktreeId, _stopping.Token);
		}
		catch (OperationCanceledException)
		{
			return;
		}
		catch (Exception ex)
		{
			// A failure to run is turned into a failed result, so the task is sent back rather
			// than left in review.
			results = [new CheckResult { CheckName = "Checks", Outcome = CheckOutcome.CouldNotStart, Output = ex.Message }];
		}

		Post(new ChecksDone(taskId, results));
	}

	async Task<bool> OnChecksDoneAsync(Guid taskId, IReadOnlyList<CheckResult> results)
	{
		// A task dropped from tracking by pause or stop ignores late results.
		if (!_checking.ContainsKey(taskId)
			|| await _s.Tasks.GetTaskAsync(taskId) is not { Status: TaskStatus.InReview } task)
			return true;

		_checking.TryRemove(taskId, out _);

		// An empty list with no exception cannot be judged, so the task is blocked rather than
		// treated as passed.
		if (results.Count == 0)
		{
			await BlockAsync(task, "Its checks could not run");
			return true;
		}

		// The first failure is the one to send back: the rest are usually
		// consequences of it, and the agent can run the checks again itself.
		if (results.FirstOrDefault(r => r.Outcome != CheckOutcome.Passed) is { } failure)
		{
			await SendBackAsync(task, TaskPrompt.CheckFailed(failure), $"The {failure.CheckName} check failed", countsRound: true);
			return true;
		}

		// WorktreeId was present when the checks began; the worktree itself may have gone since.
		if (await _s.Worktrees.GetWorktreeAsync(task.WorktreeId!.Value) is not { } worktree)
		{
			await BlockAsync(task, "Its worktree is gone");
			return true;
		}

		await ReviewOrLandAsync(task, worktree.Path, [.. results.Select(r => r.CheckName)]);
		return true;
	}

	// Asks someone else to look at the work before it lands, unless it has
	// been approved already, reviews are turned off, or there is no session
	// branch to review against.
	async Task ReviewOrLandAsync(CerberusTask task, string worktreePath, IReadOnlyList<string> passedChecks)
	{
		if (_reviewed.Contains(task.Id)
			|| _s.Settings.GetSettings<ModelRoleSettings>()?.ReviewFinishedTasks == false
			|| RepoOf(task)?.BranchName is not { } sessionBranch)
		{
			await LandAsync(task);
			return;
		}

		await SetStageAsync(task.Id, LandingStage.Reviewing);
		// The review is cancelled by pause through the shared token, or by StopTracking through
		// the run itself.
		var run = new ReviewRun(_stopping.Token);
		_reviewing[task.Id] = run;
		_checkRuns.RemoveAll(running => running.IsCompleted);
		_checkRuns.Add(RunReviewAsync(new ReviewRequest(task, worktreePath, sessionBranch, passedChecks), run));
	}

	async Task RunReviewAsync(ReviewRequest request, ReviewRun run)
	{
		TaskReview review;
		try
		{
			review = await _s.Reviewer.ReviewAsync(request, run.Token);
		}
		catch (OperationCanceledException)
		{
			return; // paused, or superseded by another review
		}
		catch (Exception ex)
		{
			review = new TaskReview
			{
				Verdict = ReviewVerdict.NotReviewed,
				Summary = "The review failed: " + ex.Message
			};
		}
		finally
		{
			run.Dispose();
		}
		// Posted after the run is disposed; the run's id is used only for matching.
		Post(new ReviewDone(request.Task.Id, run.Id, review));
	}

	async Task<bool> OnReviewDoneAsync(Guid taskId, Guid runId, TaskReview review)
	{
		// Only the review that was asked for counts: an older one that
		// finishes late is ignored.
		if (!_reviewing.TryGetValue(taskId, out var active) || active.Id != runId)
			return true;

		if (await _s.Tasks.GetTaskAsync(taskId) is not { Status: TaskStatus.InReview } task)
			return true;
		// Removed only after the task is confirmed in review, so a review for a task that moved on
		// is left for StopTracking.
		_reviewing.TryRemove(taskId, out _);

		// Recorded whatever it says: a person reading the task wants the
		// reasoning behind a rejection as much as behind an approval.
		await _s.Tasks.RecordReviewAsync(taskId, review);

		if (review.Verdict == ReviewVerdict.ChangesRequested)
		{
			await SendBackAsync(task, TaskPrompt.ReviewChanges(review),
				"Review asked for changes: " + string.Join("; ", review.Issues), countsRound: true);
			return true;
		}

		// Recorded before landing so that, if the session branch moved, landing again skips this
		// review.
		_reviewed.Add(taskId);
		await LandAsync(task);
		return true;
	}

	// Merges the task's branch into the session branch and completes the task.
	async Task LandAsync(CerberusTask task)
	{
		if (RepoOf(task) is not { WorktreeId: { } worktreeId, BranchName: { } sessionBranch }
			|| await _s.Worktrees.GetWorktreeAsync(worktreeId) is not { } sessionWorktree)
		{
			await BlockAsync(task, "The session branch's worktree is gone");
			return;
		}

		await SetStageAsync(task.Id, LandingStage.Landing);
		var landed = await _s.Branches.LandAsync(sessionWorktree.Path, task.BranchName);

		switch (landed.Outcome)
		{
			// The session branch moved on while this was being checked: catch
			// up and go through it all again.
			case LandOutcome.SessionBranchMoved:
				// Starts the whole landing again, catch-up and checks included, but not the
				// review, which is still recorded as approved.
				await BeginLandingAsync(task.Id);
				return;
			case LandOutcome.Failed:
				await BlockAsync(task, "Landing on the session branch failed: " + landed.Error);
				return;
		}

		await ClearStageAsync(task.Id);
		// Cleared after landing so the next finish of this task is reviewed again.
		_reviewed.Remove(task.Id);

		// Read before reconciling, which releases the agent from the task.
		var agentId = task.AssignedAgentId;
		await _s.Tasks.ReconcileAgentStatusAsync(task.Id, TaskStatus.Completed, true,
			new TaskChangeSource(TaskActor.Cerberus, null, "Landed on " + sessionBranch));

		var session = CurrentSession;
		if (agentId is { } landedAgent && IsAlive(landedAgent))
			await EndAgentAsync(session, landedAgent);

		if (session is { Kind: SessionKind.Run })
			await _s.Bus.PublishAsync(new RunFinishedEvent(session.Id, session.Name, RunFinish.ReadyToReview));

		// ScheduleAsync returns false when the session is complete; the loop ends then.
		if (!await ScheduleAsync())
			End();
	}

	// Hands the task back to its agent with what went wrong, or blocks it once
	// its rounds are spent or its agent is gone.
	async Task SendBackAsync(CerberusTask task, string message, string reason, bool countsRound)
	{
		await ClearStageAsync(task.Id);

		// task holds the count from when it was loaded. Example: VerifyRounds 1 and a counted
		// failure gives 2, which meets MaxRounds, so the task is blocked.
		var rounds = task.VerifyRounds + (countsRound ? 1 : 0);
		if (countsRound)
			await _s.Tasks.SetVerifyRoundsAsync(task.Id, rounds);

		// Gives up when the rounds are used up or the agent is gone, since nobody would receive
		// the message.
		if (rounds >= MaxRounds || task.AssignedAgentId is not { } agentId || !IsAlive(agentId))
		{
			await BlockAsync(task, rounds >= MaxRounds ? $"{reason}, after {MaxRounds} rounds" : reason);
			return;
		}

		await _s.Tasks.ReconcileAgentStatusAsync(task.Id, TaskStatus.InProgress, false,
			new TaskChangeSource(TaskActor.Cerberus, null, "Sent back: " + reason));

		// An agent still running gets the message once it stops.
		if (_s.Agents.GetSession(agentId) is { State: SessionState.Running })
			_waitingSends[agentId] = message;
		else
			await _s.Agents.SendMessageAsync(agentId, message);
	}

	// Blocks the task: a live agent is asked for attention, otherwise its
	// slot goes to other work.
	async Task BlockAsync(CerberusTask task, string reason)
	{
		await ClearStageAsync(task.Id);

		var alive = task.AssignedAgentId is { } agentId && IsAlive(agentId);
		// The agent stays assigned only while alive; a dead agent's task is released so its slot
		// goes to other work.
		await _s.Tasks.ReconcileAgentStatusAsync(task.Id, TaskStatus.Blocked, !alive,
			new TaskChangeSource(TaskActor.Cerberus, null, reason));

		if (alive)
			await _s.Runtime.RaiseAttentionAsync(task.AssignedAgentId!.Value, AttentionType.Blocked, reason);
		else
			await ScheduleAsync();
	}

	async Task SetStageAsync(Guid taskId, LandingStage stage)
	{
		_stages[taskId] = stage;
		await _s.Bus.PublishAsync(new SessionOrchestrationChangedEvent(_sessionId));
	}

	async Task ClearStageAsync(Guid taskId)
	{
		// Publishes only when a stage was actually removed.
		if (_stages.TryRemove(taskId, out _))
			await _s.Bus.PublishAsync(new SessionOrchestrationChangedEvent(_sessionId));
	}
}

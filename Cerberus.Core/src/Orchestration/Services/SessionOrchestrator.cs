using System.Collections.Concurrent;
using Cerberus.Core.Agents;
using Cerberus.Core.Agents.Events;
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Tasks;
using Cerberus.Core.Tasks.Events;
using Cerberus.Core.Verify;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Workspaces.Events;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Orchestration.Services;

/// <summary>
/// The session orchestrator: one <see cref="SessionLoop"/> per active session, with a bounded capacity
/// (<see cref="IAgentCapacity"/>) shared across them. What this holds is what is not persisted —
/// which sessions currently have a running loop — so control can arrive while an invocation is in
/// flight, and a loop can be stopped without losing its history.
///
/// <para>External control (start, pause, delete) and lifecycle events arrive on the message bus.</para>
/// </summary>
internal sealed class SessionOrchestrator
    : ISessionOrchestrator, IConsumer<SessionStartedEvent>, IConsumer<SessionPausedEvent>, IConsumer<SessionDeletingEvent>,
      IConsumer<SessionDeletedEvent>, IConsumer<AgentSessionsLoadedEvent>, IConsumer<WorkspaceChangedEvent>,
      IConsumer<AgentStateChangedEvent>, IConsumer<AgentLimitChangedEvent>, IConsumer<AgentSlotFreedEvent>,
      IConsumer<TaskUpdatedEvent>, IAsyncDisposable
{
    private readonly SessionLoopServices _services;

    public SessionOrchestrator(ISessionManager sessions, ISessionService agents, IAgentCapacity capacity,
        IAgentRuntime runtime, ITaskService tasks, IWorktreeService worktrees, ISessionBranches branches,
        ICheckRunner checks, ICheckService checkService, IPlanService plans, ITaskReviewer reviewer,
        ISettingsProvider settings, IMessageBus bus, ILogger<SessionOrchestrator> logger)
        : this(new SessionLoopServices(sessions, agents, capacity, runtime, tasks, worktrees, branches,
            checks, checkService, plans, reviewer, settings, bus, logger))
    {
    }

    private readonly ConcurrentDictionary<Guid, SessionLoop> _loops = new();
    private readonly ConcurrentDictionary<Guid, LandingStage> _stages = new();
    private readonly SemaphoreSlim _lifecycle = new(1, 1);

    internal SessionOrchestrator(SessionLoopServices services)
    {
        _services = services;
    }

    public LandingStage? GetLandingStage(Guid taskId) =>
        _stages.TryGetValue(taskId, out LandingStage stage) ? stage : null;

    /// <inheritdoc />
    public async Task<FinishRefusal?> FinishAsync(Guid taskId, string summary)
    {
        CerberusTask? task = await _services.Tasks.GetTaskAsync(taskId);
        if (task is null)
        {
            return FinishRefusal.TaskNotFound;
        }

        // A blocked task with planning findings is waiting on review, so that an agent's finish call
        // cannot start work on unreviewed steps.
        if (task is { Status: TaskStatus.Blocked, PlanningFindings: not null })
        {
            return FinishRefusal.NotInProgress;
        }

        // Finish goes through only when the session has a live loop and the task has an agent; a
        // blocked task also needs that agent to be neither errored nor terminated.
        if (task.SessionId is Guid sessionId && _loops.TryGetValue(sessionId, out SessionLoop? loop)
            && task.AssignedAgentId is Guid agentId
            && (task.Status is TaskStatus.InProgress
                || task.Status is TaskStatus.Blocked && _services.Agents.GetSession(agentId) is
                    { State: not (SessionState.Errored or SessionState.Terminated) })
            && loop.Post(new Finished(taskId, summary)))
        {
            return null;
        }

        // A refused post lands here too, so a loop that has ended reports the task as not in
        // progress.
        return FinishRefusal.NotInProgress;
    }

    /// <inheritdoc />
    public async Task<PlanningRefusal?> NeedsPlanningAsync(Guid taskId, string reason, string findings)
    {
        CerberusTask? task = await _services.Tasks.GetTaskAsync(taskId);
        if (task is null)
        {
            return PlanningRefusal.TaskNotFound;
        }

        if (task.SessionId is not Guid sessionId || _services.Sessions.GetSession(sessionId) is not Session session)
        {
            return PlanningRefusal.NotInProgress;
        }

        if (session.Kind is not SessionKind.Run)
        {
            return PlanningRefusal.NotARun;
        }

        // Planning is accepted only from an in-progress task with an agent and a live loop; any
        // failed step is reported as not in progress.
        if (task.Status is TaskStatus.InProgress
            && task.AssignedAgentId is Guid agentId
            && _loops.TryGetValue(sessionId, out SessionLoop? loop)
            && loop.Post(new PlanningNeeded(taskId, reason, findings)))
        {
            return null;
        }

        return PlanningRefusal.NotInProgress;
    }

    /// <inheritdoc />
    public async Task ReopenRunAsync(Guid runId, string message)
    {
        static void NotReopenable()
        {
            throw new InvalidOperationException("Only a run with a task can be reopened.");
        }

        Session? run = _services.Sessions.GetSession(runId);
        // A run with no tasks cannot be reopened, since the reopen always targets its first task.
        if (run is not { Kind: SessionKind.Run, TaskIds.Count: > 0 } found)
        {
            NotReopenable();
            return;
        }

        Guid taskId = run.TaskIds[0];

        // A live loop takes the reopen itself; only when it cannot is a new loop built.
        if (_loops.TryGetValue(runId, out SessionLoop? loop) && await TryReopenInAsync(loop, taskId, message))
        {
            return;
        }

        (SessionLoop replacement, bool running) = await ReopenInNewLoopAsync(runId, taskId, message);
        // The session is reopened only after the new loop exists and the task was reopened; if
        // either step throws, the session status is left unchanged.
        await _services.Sessions.ReopenRunAsync(runId);

        // Only a run that was running is scheduled: a paused or errored one waits to be started.
        if (running)
        {
            replacement.Post(new ScheduleWork());
        }
    }

    private static async Task<bool> TryReopenInAsync(SessionLoop loop, Guid taskId, string message)
    {
        // Continuations run asynchronously so completing this from inside the loop does not resume
        // the caller on the loop's own thread.
        TaskCompletionSource<bool> done = new(TaskCreationOptions.RunContinuationsAsynchronously);
        bool posted = loop.Post(new Reopen(taskId, message, done));
        // A loop that refuses the message, or answers false, falls back to building a new loop.
        return posted && await done.Task;
    }

    /// <summary>The loop did not exist or had ended, so a new one is built for the reopened task.</summary>
    private async Task<(SessionLoop Loop, bool Running)> ReopenInNewLoopAsync(Guid runId, Guid taskId,
        string message)
    {
        await _lifecycle.WaitAsync();
        try
        {
            // A loop that is not ended is a run in mid start, so this refuses rather than replacing it.
            if (_loops.TryGetValue(runId, out SessionLoop? existing) && !existing.HasEnded)
            {
                throw new InvalidOperationException("The run is starting.");
            }

            SessionStatus? status = _services.Sessions.GetSession(runId)?.Status;
            // The status is read under the lifecycle lock; a run in any status other than running,
            // paused, errored or finished (completed or landed) is refused.
            if (status is not (SessionStatus.Running or SessionStatus.Paused or SessionStatus.Failed
                or SessionStatus.Completed or SessionStatus.Landed))
            {
                throw new InvalidOperationException("The run cannot take a message now.");
            }

            // The loop is registered before the task is reopened, so task events raised by the
            // reopen reach it.
            SessionLoop loop = await ReplaceLoopAsync(runId, recovering: false);
            try
            {
                await _services.Tasks.ReopenAsync(taskId, message);
            }
            catch
            {
                // The task could not be reopened, so the new loop is taken down and the original
                // error is reported.
                if (_loops.TryRemove(KeyValuePair.Create(runId, loop)))
                {
                    await loop.DisposeAsync();
                }

                throw;
            }

            // Only a running run reports true, so a paused or errored run gets no ScheduleWork.
            return (loop, status is SessionStatus.Running);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public Task Consume(SessionStartedEvent message) => StartLoopAsync(message.SessionId, recovering: false);

    public async Task Consume(SessionPausedEvent message)
    {
        // The loop is removed first so nothing new reaches it, then drained before it is disposed.
        if (_loops.TryRemove(message.SessionId, out SessionLoop? loop))
        {
            TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // A loop that cannot take the message has ended, so the wait is completed at once
            // rather than hanging.
            if (!loop.Post(new PauseSession(drained)))
            {
                drained.TrySetResult();
            }

            await drained.Task;
            await loop.DisposeAsync();
        }
    }

    public async Task Consume(SessionDeletingEvent message)
    {
        // Removing and disposing is idempotent with the deleted event: whichever arrives second
        // finds no loop.
        if (_loops.TryRemove(message.SessionId, out SessionLoop? loop))
        {
            await loop.DisposeAsync();
        }
    }

    public async Task Consume(SessionDeletedEvent message)
    {
        if (_loops.TryRemove(message.SessionId, out SessionLoop? loop))
        {
            await loop.DisposeAsync();
        }
    }

    public async Task Consume(AgentSessionsLoadedEvent message)
    {
        // Every loop is stopped, then one is started for each session that was running, recovering it.
        await StopAllAsync();
        // Starts run one after another, each taking the lifecycle lock, so recovery is serialised
        // across sessions.
        foreach (Session session in _services.Sessions.GetSessions().Where(s => s.Status == SessionStatus.Running))
        {
            await StartLoopAsync(session.Id, recovering: true);
        }
    }

    public Task Consume(WorkspaceChangedEvent message) => StopAllAsync();

    public Task Consume(AgentStateChangedEvent message)
    {
        AgentSession? agent = _services.Agents.GetSession(message.SessionId);
        // The agent event is keyed by agent id; the owning session is looked up to find the loop,
        // and an unknown agent is ignored.
        if (agent is not null && _loops.TryGetValue(agent.SessionId, out SessionLoop? loop))
        {
            loop.Post(new AgentChanged(message.SessionId, message.NewState));
        }

        // A non-working agent may have freed a slot, which matters only when capacity is limited.
        if (!message.NewState.IsWorking() && _services.Capacity.Limit.HasValue)
        {
            ScheduleAll();
        }

        return Task.CompletedTask;
    }

    public Task Consume(AgentLimitChangedEvent message)
    {
        ScheduleAll();
        return Task.CompletedTask;
    }

    public Task Consume(AgentSlotFreedEvent message)
    {
        ScheduleAll();
        return Task.CompletedTask;
    }

    private void ScheduleAll()
    {
        foreach (SessionLoop loop in _loops.Values)
        {
            // Every loop is nudged because any of them may be waiting on the shared capacity.
            loop.Post(new ScheduleWork());
        }
    }

    public Task Consume(TaskUpdatedEvent message)
    {
        // Every loop hears every task change, since a change in one session's task can affect
        // others.
        foreach (SessionLoop loop in _loops.Values)
        {
            loop.Post(new TaskChanged(message.TaskId, message.OldStatus, message.NewStatus));
        }

        return Task.CompletedTask;
    }

    /// <summary>Waits until everything the session has already asked for has been retired. A no-op for a session with no loop.</summary>
    internal async Task DrainAsync(Guid sessionId)
    {
        if (_loops.TryGetValue(sessionId, out SessionLoop? loop))
        {
            TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // Waits only when the post succeeds; an ended loop has nothing left to retire.
            if (loop.Post(new Drain(drained)))
            {
                await drained.Task;
            }
        }
    }

    /// <param name="recovering">The session was running when the application last exited: it may have been mid-turn, so its loop recovers it rather than waiting for a message.</param>
    private async Task StartLoopAsync(Guid sessionId, bool recovering)
    {
        await _lifecycle.WaitAsync();
        try
        {
            // A live loop that accepts ScheduleWork is reused; an ended or refusing one is
            // replaced.
            if (_loops.TryGetValue(sessionId, out SessionLoop? existing) && !existing.HasEnded
                && existing.Post(new ScheduleWork()))
            {
                return;
            }

            // Callers hold the lifecycle lock, so two starts for one session cannot both build
            // loops.
            await ReplaceLoopAsync(sessionId, recovering);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task<SessionLoop> ReplaceLoopAsync(Guid sessionId, bool recovering)
    {
        // Conditional removal avoids disposing a loop that was swapped in between the lookup and
        // the remove.
        if (_loops.TryGetValue(sessionId, out SessionLoop? existing)
            && _loops.TryRemove(KeyValuePair.Create(sessionId, existing)))
        {
            await existing.DisposeAsync();
        }

        // The stages dictionary is shared with every loop, which is how GetLandingStage can answer
        // for any task.
        SessionLoop loop = new(sessionId, _services, _stages, recovering);
        _loops[sessionId] = loop;

        return loop;
    }

    private async Task StopAllAsync()
    {
        // Keys are copied first so loops can be removed while iterating.
        foreach (Guid sessionId in _loops.Keys.ToList())
        {
            if (_loops.TryRemove(sessionId, out SessionLoop? loop))
            {
                await loop.DisposeAsync();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAllAsync();
        // The lock is disposed only after every loop is stopped; lifecycle calls made after this
        // would fail.
        _lifecycle.Dispose();
    }
}

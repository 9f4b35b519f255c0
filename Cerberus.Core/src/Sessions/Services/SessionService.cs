using Cerberus.Core.Agents;
using Cerberus.Core.Agents.Events;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Persistence;
using Cerberus.Core.ModelRoles;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Tasks;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Workspaces;
using Mythetech.Agents.Conversations;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Sessions.Services;

/// <summary>
/// The agents workspace. Each agent owns a worktree and a conversation,
/// and may be assigned to tasks but never requires one.
/// </summary>
internal sealed class SessionService : ISessionService, IAgentCapacity, IConsumer<AgentStateChangedEvent>
{
    /// <summary>
    /// Stored as LastError when an agent has no session to resume from.
    /// </summary>
    private const string ClosedBeforeSessionStartedError = "Cerberus closed before the agent's session started.";

    private readonly IWorktreeService _worktreeService;
    private readonly IAgentRuntime _agentRuntime;
    private readonly IMessageBus _messageBus;
    private readonly IWorkspaceService _workspaceService;
    private readonly ITaskService _taskService;
    private readonly IAgentSessionRepository _repository;
    private readonly ISettingsProvider _settingsProvider;
    private readonly IModelRoles _modelRoles;
    private readonly ILogger<SessionService> _logger;
    private readonly IAgentLimit _agentLimit;

    private readonly ConcurrentDictionary<Guid, AgentSession> _sessions = new();

    // The limit counts agents STARTING too, so launches in flight hold slots and
    // two simultaneous launches can never overshoot it. _slotGate only guards the
    // check-and-reserve; nothing awaits while it is held.
    private readonly Lock _slotGate = new();
    /// <summary>
    /// Read and written only while _slotGate is held.
    /// </summary>
    private int _reservedSlots;

    public SessionService(
        IWorktreeService worktreeService,
        IAgentRuntime agentRuntime,
        IMessageBus messageBus,
        IWorkspaceService workspaceService,
        ITaskService taskService,
        IAgentSessionRepository repository,
        ISettingsProvider settingsProvider,
        IModelRoles modelRoles,
        IAgentLimit agentLimit,
        ILogger<SessionService> logger)
    {
        _modelRoles = modelRoles;
        _agentLimit = agentLimit;
        _worktreeService = worktreeService;
        _agentRuntime = agentRuntime;
        _messageBus = messageBus;
        _workspaceService = workspaceService;
        _taskService = taskService;
        _repository = repository;
        _settingsProvider = settingsProvider;
        _logger = logger;
    }

    /// <summary>The configured concurrent-agent limit. Null when unlimited.</summary>
    public int? Limit => _agentLimit.ConcurrentAgents;

    /// <summary>Agents counted against the limit.</summary>
    public int Working => _sessions.Values.Count(agent => agent.State.IsWorking());

    public int Free
    {
        get
        {
            using var _ = _slotGate.EnterScope();
            // With a limit of 4, 2 working and 1 reserved, Free is 1. The clamp at 0 matters
            // because agents resumed in LoadAgentSessionsAsync take no reservation, so Working
            // alone can exceed the limit.
            return Limit is { } limit
                ? Math.Max(limit - Working - _reservedSlots, 0)
                : int.MaxValue;
        }
    }

    /// <summary>
    /// Claims a slot for a launch that is about to start. Dispose when the
    /// launch no longer needs the claim: the agent, once tracked, counts in
    /// <see cref="_sessions"/> itself.
    /// </summary>
    private SlotReservation ReserveSlot()
    {
        using (_slotGate.EnterScope())
        {
            // The check uses >=, so a limit of 0 refuses every launch.
            if (Limit is { } limit && Working + _reservedSlots >= limit)
            {
                throw new AgentLimitReachedException(limit);
            }

            _reservedSlots++;
        }

        return new SlotReservation(this);
    }

    /// <summary>Tracks a started agent and releases its launch claim in one step.</summary>
    private void Track(AgentSession agent, SlotReservation slot)
    {
        using (_slotGate.EnterScope())
        {
            _sessions[agent.Id] = agent;
            // slot.Dispose takes _slotGate again. System.Threading.Lock lets the same thread
            // re-enter, so this nests instead of deadlocking. Adding the agent and dropping its
            // claim under one hold means Free never counts the agent twice or not at all.
            slot.Dispose();
        }
    }

    /// <summary>
    /// Called when a launch fails after its slot was reserved: the freed slot
    /// belongs to the next queued agent, so the announce must go out now.
    /// </summary>
    private async Task AnnounceFreedSlotAsync(SlotReservation slot)
    {
        slot.Dispose();
        // The event only goes out when a limit is configured.
        if (Limit is not null)
        {
            await _messageBus.PublishAsync(new AgentSlotFreedEvent());
        }
    }

    public async Task LoadAgentSessionsAsync(CancellationToken ct = default)
    {
        // The in-memory rollup only holds agents that are STILL active.
        foreach (var sessionId in _sessions.Keys
            .Where(id => !_agentRuntime.IsActive(id)).ToList())
        {
            _sessions.TryRemove(sessionId, out _);
        }

        var workspace = _workspaceService.CurrentWorkspace;

        if (workspace is null)
        {
            return;
        }

        var agents = await _repository.GetByWorkspaceAsync(workspace.Id);

        foreach (var agent in agents)
        {
            // An agent the runtime is running keeps its tracked instance; the stored copy is not
            // swapped in.
            if (!_agentRuntime.IsActive(agent.Id))
            {
                _sessions[agent.Id] = agent;
            }
        }

        foreach (var agent in agents)
        {
            // Only agents stored as live but with no runtime behind them are resumed. They are
            // resumed with no message.
            if (agent.State is SessionState.Starting or SessionState.Running or SessionState.Idle &&
                !_agentRuntime.IsActive(agent.Id))
            {
                try
                {
                    await _agentRuntime.ResumeAsync(agent, null, ct);
                }
                catch (AgentResumeException resumeEx)
                {
                    // Actionable: nothing to resume from (e.g. killed before its
                    // session id was ever written).
                    _logger.LogWarning(resumeEx,
                        "Agent {AgentId} ({Name}) has nothing to resume from",
                        agent.Id, agent.Name);
                    // A fixed message is stored instead of the exception text, so the history
                    // shows why.
                    await MarkErroredAsync(agent, ClosedBeforeSessionStartedError);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Resuming agent {AgentId} ({Name}) failed",
                        agent.Id, agent.Name);
                    await MarkErroredAsync(agent, ex.Message);
                }
            }
        }

        // An agent that died mid-task leaves its task assigned with no runtime
        // to finish it. Put the assignment back; failures are logged, never
        // block startup.
        await ReleaseTasksOfUnknownAgentsAsync(ct);

        await _messageBus.PublishAsync(new AgentSessionsLoadedEvent());
    }

    /// <summary>
    /// Creates an agent on a fresh worktree for the repo - no task behind it.
    /// </summary>
    public async Task<AgentSession> CreateSessionAsync(
        Guid projectId,
        string name,
        string? baseBranch = null,
        string? initialPrompt = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        // The using releases the claim when the method ends. Track has usually released it by
        // then; the using covers failures before Track.
        using var slot = ReserveSlot();
        try
        {
            return await StartStandaloneAgentAsync(slot, projectId, name, baseBranch, initialPrompt, ct);
        }
        catch
        {
            await AnnounceFreedSlotAsync(slot);
            throw;
        }
    }

    private async Task<AgentSession> StartStandaloneAgentAsync(
        SlotReservation slot,
        Guid projectId,
        string name,
        string? baseBranch,
        string? initialPrompt,
        CancellationToken ct)
    {
        var launch = await _modelRoles.ForAgentAsync(null, ct);

        var worktree = await _worktreeService.CreateWorktreeAsync(projectId, name, baseBranch, ct);

        // Guid.Empty as the parent session: a standalone agent has none.
        var session = NewAgent(name, Guid.Empty, worktree.Id, null, launch, false);

        // Tracking before StartAsync means state events the runtime raises during start find the
        // agent, because Consume ignores unknown ids.
        Track(session, slot);

        try
        {
            await _agentRuntime.StartAsync(session, initialPrompt, launch.Note, ct);
            await _worktreeService.AttachAsync(worktree.Id, session.Id, ct);

            await _repository.UpsertAsync(session);

            await _messageBus.PublishAsync(new AgentSessionCreatedEvent(
                session.Id,
                session.Name,
                session.WorktreeId));

            return session;
        }
        catch (Exception ex)
        {
            // reused is false because this launch created the worktree, so the rollback deletes
            // it.
            await RollbackAsync(session, worktree, reused: false, failure: ex, ct);
            throw;
        }
    }

    public IReadOnlyList<AgentSession> GetSessions() => _sessions.Values.ToList();

    public AgentSession? GetSession(Guid sessionId)
        => _sessions.TryGetValue(sessionId, out var session) ? session : null;

    public async Task AssignTaskAsync(Guid sessionId, Guid taskId, CancellationToken ct = default)
    {
        var agent = RequireSession(sessionId);

        // Only the agent's own record changes here. The task itself is not updated.
        agent.AssignedTaskId = taskId;

        await _repository.UpsertAsync(agent);
    }

    public async Task SendMessageAsync(Guid sessionId, string message, CancellationToken ct = default)
    {
        var agent = RequireSession(sessionId);

        // Only Running and Idle agents accept messages; Starting and finished states are refused.
        if (agent.State is not (SessionState.Running or SessionState.Idle))
        {
            throw new InvalidOperationException(
                $"Session is not in a state to receive messages: {agent.State}");
        }

        await _agentRuntime.SendMessageAsync(agent.Id, message, ct);
    }

    public async Task StopSessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        var session = RequireSession(sessionId);
        // The runtime publishes the Terminated change for its own agents;
        // publish here only for a session the runtime had already dropped,
        // so the event always goes out once.
        var runtimePublishes = _agentRuntime.IsActive(session.Id);

        await _agentRuntime.StopAsync(session.Id, ct);

        // Persisted only if the runtime has not already recorded the agent as Terminated.
        if (session.State != SessionState.Terminated)
        {
            session.State = SessionState.Terminated;
            session.CompletedAt = DateTime.UtcNow;

            await _repository.UpsertAsync(session);
        }

        if (!runtimePublishes)
        {
            await _messageBus.PublishAsync(
                new AgentStateChangedEvent(session.Id, SessionState.Terminated));
        }

        await ReleaseWorktreeAsync(session, ct);

        await _messageBus.PublishAsync(new SessionStoppedEvent(sessionId));
    }

    public async Task CompleteAgentAsync(Guid agentId, CancellationToken ct = default)
    {
        var agent = RequireSession(agentId);
        var runtimePublishes = _agentRuntime.IsActive(agent.Id);

        await _agentRuntime.CompleteAsync(agent.Id, ct);

        // Persisted only if the runtime has not already recorded the agent as Completed.
        if (agent.State != SessionState.Completed)
        {
            agent.State = SessionState.Completed;
            agent.CompletedAt = DateTime.UtcNow;

            await _repository.UpsertAsync(agent);
        }

        if (!runtimePublishes)
        {
            await _messageBus.PublishAsync(
                new AgentStateChangedEvent(agent.Id, SessionState.Completed));
        }

        await ReleaseWorktreeAsync(agent, ct);
    }

    public async Task<AgentSession> ContinueAgentForTaskAsync(
        TaskAgentContinuation request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        var agent = RequireSession(request.AgentId);

        using var slot = ReserveSlot();
        try
        {
            // Before the respawn: a task whose worktree is gone has nowhere to
            // go. Throwing first keeps the counters and the agent untouched.
            var worktree = await RequireContinuationWorktreeAsync(agent, request.Task, ct);

            await _agentRuntime.ResumeAsync(agent, request.Message, ct);

            // ResumeAsync can return without throwing and still leave the agent not live. That
            // case is turned into the same failure as a resume error.
            if (!agent.State.IsLive())
            {
                throw new AgentResumeException(
                    agent.Provider,
                    "The agent's conversation could not be resumed.");
            }

            // The agent is already in _sessions under this id, so this only overwrites the entry
            // and hands the claim over.
            Track(agent, slot);

            try
            {
                await _worktreeService.AttachAsync(worktree.Id, agent.Id, ct);

                await _taskService.PickUpAsync(
                    request.Task.Id,
                    new TaskPickup(
                        request.SessionId,
                        request.SessionName,
                        agent.Id,
                        agent.Name,
                        worktree.Id,
                        worktree.Branch),
                    ct);
            }
            catch
            {
                // Resumed, but its task never got a coherent assignment.
                await CompleteAfterFailedContinuationAsync(agent);
                throw;
            }

            return agent;
        }
        catch
        {
            await AnnounceFreedSlotAsync(slot);
            throw;
        }
    }

    /// <summary>
    /// Puts a continued agent back into its finished state when the task hand-off
    /// failed. Best effort: the original failure is what the caller sees.
    /// </summary>
    private async Task CompleteAfterFailedContinuationAsync(AgentSession agent)
    {
        try
        {
            // Called without the caller's token, so the caller's cancellation does not abort this
            // clean-up.
            await CompleteAgentAsync(agent.Id);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Completing agent {AgentId} after a failed continuation failed", agent.Id);
        }
    }

    /// <summary>
    /// The worktree a continued agent must work in: the task's recorded one,
    /// as long as it exists and is not deleted. Otherwise the continuation is
    /// refused.
    /// </summary>
    private async Task<Worktree> RequireContinuationWorktreeAsync(
        AgentSession agent,
        CerberusTask task,
        CancellationToken ct)
    {
        if (task.WorktreeId is { } worktreeId &&
            await _worktreeService.GetWorktreeAsync(worktreeId, ct) is { Status: not WorktreeStatus.Deleted } worktree)
        {
            return worktree;
        }

        throw new AgentResumeException(
            agent.Provider,
            "The task's worktree is gone.");
    }

    public async Task<Worktree?> GetSessionWorktreeAsync(Guid sessionId, CancellationToken ct = default)
    {
        // Unknown ids give null rather than throwing, unlike RequireSession.
        var agent = GetSession(sessionId);

        return agent is null
            ? null
            : await _worktreeService.GetWorktreeAsync(agent.WorktreeId, ct);
    }

    public async Task Consume(AgentStateChangedEvent message)
    {
        if (!_sessions.TryGetValue(message.SessionId, out var agent))
        {
            return;
        }

        // Finished agents give up their worktree.
        if (message.NewState is
            SessionState.Terminated or SessionState.Completed or SessionState.Errored)
        {
            // The event carries no token, so the release cannot be cancelled.
            await ReleaseWorktreeAsync(agent, CancellationToken.None);
        }
    }

    public async Task<AgentSession> CreateAgentForTaskAsync(
        TaskAgentRequest request,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AgentName);

        using var slot = ReserveSlot();
        try
        {
            return await StartTaskAgentAsync(slot, request, ct);
        }
        catch
        {
            await AnnounceFreedSlotAsync(slot);
            throw;
        }
    }

    private async Task<AgentSession> StartTaskAgentAsync(
        SlotReservation slot,
        TaskAgentRequest request,
        CancellationToken ct)
    {
        var task = request.Task;
        var project = ResolveProject(task);

        var launch = await _modelRoles.ForAgentAsync(task, ct);

        var (worktree, reused) = await ResolveTaskWorktreeAsync(
            task, project.Id, request.SessionSlug, request.TaskSlug, request.BaseBranch, ct);

        var agent = NewAgent(request.AgentName, request.SessionId, worktree.Id, task, launch, request.IsRun);

        _logger.LogInformation(
            "Creating agent {AgentId} ({Name}) for task {TaskId}",
            agent.Id, request.AgentName, task.Id);

        Track(agent, slot);

        try
        {
            // The request's note comes first, then the model's note, separated by a blank line.
            await _agentRuntime.StartAsync(agent, request.Prompt,
                LaunchNote(request.LaunchNote, launch.Note), ct);

            await _worktreeService.AttachAsync(worktree.Id, agent.Id, ct);

            await _taskService.PickUpAsync(
                task.Id,
                new TaskPickup(
                    request.SessionId,
                    request.SessionName,
                    agent.Id,
                    request.AgentName,
                    worktree.Id,
                    worktree.Branch),
                ct);

            await _repository.UpsertAsync(agent);

            await _messageBus.PublishAsync(new AgentSessionCreatedEvent(
                agent.Id,
                agent.Name,
                agent.WorktreeId,
                request.SessionId));

            return agent;
        }
        catch (Exception ex)
        {
            await RollbackAsync(agent, worktree, reused, ex, ct);
            throw;
        }
    }

    private static string? LaunchNote(params string?[] notes)
    {
        // ("a", null, " ", "b") gives "a\n\nb". When every note is blank the result is null, not
        // an empty string.
        var joined = string.Join("\n\n", notes.Where(note => !string.IsNullOrWhiteSpace(note)));
        return joined.Length == 0 ? null : joined;
    }

    /// <summary>
    /// The task's recorded worktree when it is still usable, or a brand-new
    /// one created for the task.
    /// </summary>
    private async Task<(Worktree Worktree, bool Reused)> ResolveTaskWorktreeAsync(
        CerberusTask task,
        Guid projectId,
        string? sessionSlug,
        string? taskSlug,
        string? baseBranch,
        CancellationToken ct)
    {
        // Reuse needs three things: a recorded id, a stored worktree that is not Deleted, and its
        // directory still on disk. Anything less creates a new worktree.
        if (task.WorktreeId is { } worktreeId &&
            await _worktreeService.GetWorktreeAsync(worktreeId, ct) is { } worktree &&
            IsUsable(worktree))
        {
            return (worktree, true);
        }

        var created = await _worktreeService.CreateWorktreeForTaskAsync(
            projectId, sessionSlug, taskSlug, baseBranch, ct);

        return (created, false);
    }

    /// <summary>
    /// A record that exists but whose directory was removed from disk is not usable.
    /// </summary>
    private static bool IsUsable(Worktree worktree)
        => worktree.Status != WorktreeStatus.Deleted && Directory.Exists(worktree.Path);

    private AgentSession NewAgent(
        string name,
        Guid parentSessionId,
        Guid worktreeId,
        CerberusTask? task,
        AgentLaunchModel launch,
        bool isRun = false)
    {
        var settings = _settingsProvider.GetSettings<AgentSettings>();

        return new AgentSession
        {
            Id = Guid.NewGuid(),
            Name = name,
            SessionId = parentSessionId,
            WorktreeId = worktreeId,
            State = SessionState.Starting,
            AssignedTaskId = task?.Id,
            StartedAt = DateTime.UtcNow,
            WorkspaceId = _workspaceService.CurrentWorkspace?.Id ?? Guid.Empty,
            PermissionMode = settings?.GetDefaultPermissionMode() ?? AgentPermissionMode.Auto,
            // The launch model: resolved once, stamped here.
            Provider = launch.Model.Provider,
            ModelId = launch.Model.Id,
            Effort = launch.Effort,
            IsRunAgent = isRun,
        };
    }

    private WorkspaceProject ResolveProject(CerberusTask task)
    {
        if (task.TargetProjectId is not { } projectId)
        {
            // A task without a target project cannot get a worktree, so its launch fails before
            // any slot work beyond the reservation.
            throw new InvalidOperationException("The task has no repo.");
        }

        return _workspaceService.GetProject(projectId);
    }

    private AgentSession RequireSession(Guid sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }

        return session;
    }

    private async Task MarkErroredAsync(AgentSession agent, string error)
    {
        agent.State = SessionState.Errored;
        agent.LastError = error;
        agent.CompletedAt = DateTime.UtcNow;

        await _repository.UpsertAsync(agent);
        await _messageBus.PublishAsync(
            new AgentStateChangedEvent(agent.Id, SessionState.Errored));
    }

    /// <summary>
    /// Releases every task still assigned to an agent the agent service no
    /// longer knows. Tasks in progress or in testing are put back as Blocked.
    /// </summary>
    private async Task ReleaseTasksOfUnknownAgentsAsync(CancellationToken ct)
    {
        // One failure stops the remaining tasks for this load, but the failure is only logged, so
        // loading still finishes.
        try
        {
            var tasks = await _taskService.LoadTasksAsync(ct);

            foreach (var task in tasks)
            {
                // Tasks with no assigned agent, or whose agent is still tracked, are left alone.
                if (task.AssignedAgentId is not { } agentId ||
                    _sessions.ContainsKey(agentId))
                {
                    continue;
                }

                // Only InProgress and InReview move to Blocked. Every other status is kept, and
                // just the assignment is cleared.
                var status = task.Status is TaskStatus.InProgress or TaskStatus.InReview
                    ? TaskStatus.Blocked
                    : task.Status;

                await _taskService.ReconcileAgentStatusAsync(
                    task.Id,
                    status,
                    clearAssignment: true,
                    new TaskChangeSource(TaskActor.Cerberus, null,
                        (task.AssignedAgentName ?? "Its agent") + " no longer exists"),
                    ct);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Releasing tasks assigned to unknown agents failed");
        }
    }

    /// <summary>
    /// A launch failed after the worktree went on disk: the agent is recorded as
    /// errored (its history shows why), and the worktree is returned - detached
    /// when we reused someone else's, removed when we cut it ourselves.
    /// </summary>
    private async Task RollbackAsync(
        AgentSession agent,
        Worktree worktree,
        bool reused,
        Exception failure,
        CancellationToken ct)
    {
        // An error already recorded, for example by the runtime, is kept rather than overwritten
        // by this failure.
        if (agent.State != SessionState.Errored)
        {
            agent.State = SessionState.Errored;
            agent.LastError = failure.Message;
            agent.CompletedAt = DateTime.UtcNow;
        }

        await _repository.UpsertAsync(agent);

        if (reused)
        {
            // A reused worktree may hold earlier work, so it is only detached and never deleted.
            await _worktreeService.ReleaseWorktreeAsync(worktree.Id, ct);
            return;
        }

        try
        {
            // Discard is the right rollback ONLY for the worktree this launch
            // minted: it never ran, so the branch carries no work.
            await _worktreeService.DeleteWorktreeAsync(worktree.Id, true, ct);
        }
        catch (Exception cleanupEx)
        {
            // Clean-up failures are logged quietly; the launch failure is what the caller
            // rethrows.
            _logger.LogDebug(cleanupEx, "Cleaning up worktree {WorktreeId} after a failed start", worktree.Id);
        }
    }

    private async Task ReleaseWorktreeAsync(AgentSession session, CancellationToken ct)
    {
        await _worktreeService.ReleaseWorktreeAsync(session.WorktreeId, ct);
    }

    /// <summary>
    /// Holds one claim on a concurrent-agents slot while a launch is in flight.
    /// Hands it back exactly once whether it ends in Track (the agent now
    /// counts on its own) or in a discarded launch.
    /// </summary>
    private sealed class SlotReservation : IDisposable
    {
        private int _released;

        private readonly SessionService _owner;

        public SlotReservation(SessionService owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // The first Dispose decrements and later ones return at once. One claim can see
            // Dispose from Track, from AnnounceFreedSlotAsync and from the caller's using. With
            // one reservation, Track takes _reservedSlots from 1 to 0 and the later calls leave it
            // at 0.
            if (Interlocked.Exchange(ref _released, 1) != 0)
            {
                return;
            }

            using var _ = _owner._slotGate.EnterScope();
            _owner._reservedSlots--;
        }
    }
}

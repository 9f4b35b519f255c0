/*
 * Keeps an in-memory map of the current workspace's sessions, writes every change through to the
 * session repository and announces it on the message bus, usually ending with a
 * SessionsChangedEvent. Callers add and remove tasks, then start, stop, complete or delete
 * sessions. Task membership decides which repos a session holds, and starting cuts a branch and
 * worktree for each of those repos. A second map marks sessions whose start is under way, and task
 * and base-branch changes are refused while a session is marked. Runs are sessions of a separate
 * kind, limited to one task, that can also be reopened and marked promoted.
 */
using System.Collections.Concurrent;
using Cerberus.Core.Projects;
using Cerberus.Core.Agents;
using Cerberus.Core.Landing;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Persistence;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Tasks;
using Cerberus.Core.Terminals;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Sessions.Services;

internal sealed class SessionManager : ISessionManager
{
    private readonly IMessageBus _messageBus;
    private readonly ISessionService _sessionService;
    private readonly ITaskService _taskService;
    private readonly IProjectService _projectService;
    private readonly ISessionRepository _repository;
    private readonly IAgentSessionRepository _agentSessionRepository;
    private readonly IAgentTranscriptStore _transcriptStore;
    private readonly ISettingsProvider _settingsProvider;
    private readonly IWorktreeService _worktreeService;
    private readonly IWorkspaceService _workspaceService;
    private readonly IAgentReadiness _readiness;
    private readonly ISessionBranches _branches;
    private readonly ICerberusToolServer _toolServer;

    /// <summary>
    /// Cache of sessions by id, filled by LoadSessionsAsync; the Session objects are changed in
    /// place and then upserted to the repository.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Session> _sessions = new();
    // Sessions whose start is still in flight; changes to them are refused until it ends.
    private readonly ConcurrentDictionary<Guid, byte> _starting = new();

    public SessionManager(
        IMessageBus messageBus,
        ISessionService sessionService,
        ITaskService taskService,
        IProjectService projectService,
        ISessionRepository repository,
        IAgentSessionRepository agentSessionRepository,
        IAgentTranscriptStore transcriptStore,
        ISettingsProvider settingsProvider,
        IWorktreeService worktreeService,
        IWorkspaceService workspaceService,
        IAgentReadiness readiness,
        ISessionBranches branches,
        ICerberusToolServer toolServer
        )
    {
        _messageBus = messageBus;
        _sessionService = sessionService;
        _taskService = taskService;
        _projectService = projectService;
        _repository = repository;
        _agentSessionRepository = agentSessionRepository;
        _transcriptStore = transcriptStore;
        _settingsProvider = settingsProvider;
        _worktreeService = worktreeService;
        _workspaceService = workspaceService;
        _readiness = readiness;
        _branches = branches;
        _toolServer = toolServer;
    }

    public async Task LoadSessionsAsync(CancellationToken ct = default)
    {
        // Captured before the clear, so that switching from a workspace that had sessions to one
        // with none still publishes the change event.
        var hadSessions = !_sessions.IsEmpty;
        _sessions.Clear();

        var workspace = _workspaceService.CurrentWorkspace;
        if (workspace is not null)
        {
            var sessions = await _repository.GetByWorkspaceAsync(workspace.Id);
            foreach (var session in sessions)
            {
                _sessions[session.Id] = session;
            }
        }

        // A workspace that restores nothing (a fresh, or a zero-session one) must
        // still tell the layout to drop what it built for the session before it.
        if (hadSessions || !_sessions.IsEmpty)
        {
            await _messageBus.PublishAsync(new SessionsChangedEvent());
        }
    }

    /// <summary>
    /// Ordinary sessions and runs share CreateAsync and differ only in Kind, which later limits a
    /// run to one task and is checked by GetRun.
    /// </summary>
    public Task<Session> CreateSessionAsync(string name, CancellationToken ct = default)
        => CreateAsync(name, SessionKind.Session);

    public Task<Session> CreateRunAsync(string name, CancellationToken ct = default)
        => CreateAsync(name, SessionKind.Run);

    /// <summary>
    /// Does nothing for a run already Running; only Completed or Landed runs go back to Running.
    /// Created and Paused runs throw here, since StartSessionAsync accepts those statuses.
    /// </summary>
    public async Task ReopenRunAsync(Guid sessionId, CancellationToken ct = default)
    {
        var session = GetRun(sessionId);
        if (session.Status == SessionStatus.Running)
        {
            return;
        }
        if (session.Status is not (SessionStatus.Completed or SessionStatus.Landed))
        {
            throw new InvalidOperationException($"This run cannot be reopened while it is {session.Status}.");
        }

        // Unlike StartAsync, this does not touch StartedAt, branches or the tool server, and the
        // run's Repos are left as they were.
        session.Status = SessionStatus.Running;
        session.CompletedAt = null;
        await _repository.UpsertAsync(session);
        await _messageBus.PublishAsync(new SessionStartedEvent(session.Id));
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// Restamps PromotedAt with the current UTC time on each call, overwriting any earlier value;
    /// Status is not changed.
    /// </summary>
    public async Task MarkPromotedAsync(Guid sessionId, CancellationToken ct = default)
    {
        var session = GetRun(sessionId);
        session.PromotedAt = DateTime.UtcNow;
        await _repository.UpsertAsync(session);
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// Shared lookup for run-only operations: throws when the id is not cached or the session is of
    /// the ordinary kind.
    /// </summary>
    private Session GetRun(Guid sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }
        if (session.Kind != SessionKind.Run)
        {
            throw new InvalidOperationException("Only a run can be changed this way.");
        }
        return session;
    }

    /// <summary>
    /// Builds a new session in Created status, bound to the open workspace, and caches it before
    /// persisting it. A null or blank name throws ArgumentException, and having no open workspace
    /// throws InvalidOperationException.
    /// </summary>
    private async Task<Session> CreateAsync(string name, SessionKind kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var workspace = _workspaceService.CurrentWorkspace
            ?? throw new InvalidOperationException("No workspace is open.");

        var session = new Session
        {
            Id = Guid.NewGuid(),
            WorkspaceId = workspace.Id,
            Name = name,
            Kind = kind,
            Status = SessionStatus.Created,
            CreatedAt = DateTime.UtcNow,
        };

        _sessions[session.Id] = session;
        await _repository.UpsertAsync(session);

        await _messageBus.PublishAsync(new SessionCreatedEvent(session.Id, session.Name));
        await _messageBus.PublishAsync(new SessionsChangedEvent());

        return session;
    }

    /// <summary>
    /// The returned count is dropped, so adding a task that is already in the session completes
    /// quietly.
    /// </summary>
    public async Task AddTaskToSessionAsync(Guid sessionId, Guid taskId, CancellationToken ct = default)
    {
        // One path for adding tasks, even for one.
        await AddTasksToSessionAsync(sessionId, [taskId], ct);
    }

    public async Task RemoveTaskFromSessionAsync(Guid sessionId, Guid taskId, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }
        // Checked before the status test, because a session whose start is in flight still reads
        // Created or Paused until StartAsync finishes.
        RequireNotStarting(session);

        if (session.Status == SessionStatus.Running)
        {
            throw new InvalidOperationException($"Cannot remove tasks from a running session.");
        }

        if (session.TaskIds.Contains(taskId))
        {
            // A new list is assigned rather than edited in place, and the repos are then
            // recomputed from the tasks that remain.
            session.TaskIds = session.TaskIds.Where(id => id != taskId).ToList();
            ReconcileRepos(session, await SessionTasksAsync(session, ct));
            await _repository.UpsertAsync(session);
            await _messageBus.PublishAsync(new SessionsChangedEvent());
        }
    }

    /// <summary>
    /// Returns how many tasks were newly attached; ids already in the session are skipped and not
    /// counted. Ids with no task record are still added to the session's list, only without a task
    /// update. Every id is validated before anything changes, so one refused task aborts the whole
    /// batch.
    /// </summary>
    public async Task<int> AddTasksToSessionAsync(Guid sessionId, IEnumerable<Guid> taskIds, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }
        RequireNotStarting(session);
        // Paused, Completed and Landed sessions refuse new tasks. A Running session accepts them,
        // and since it has a StartedAt, AdmitReposAsync cuts branches for its new repos at once.
        if (session.Status is not (SessionStatus.Created or SessionStatus.Running))
        {
            throw new InvalidOperationException($"Cannot add tasks to a session in status: {session.Status}");
        }

        // A run holds one task.
        if (session.Kind == SessionKind.Run && session.TaskIds.Union(taskIds).Count() > 1)
        {
            throw new InvalidOperationException("A run holds one task.");
        }

        // Both checks happen before any task moves: a task that has landed cannot
        // inherit a repo entry with nothing left to land, and one whose agent already
        // ran in another session has edits there that should not silently follow it.
        var toAdd = new List<(Guid Id, CerberusTask? Task)>();
        var leaving = new List<(Session From, Guid TaskId)>();
        // Distinct keeps a batch that names one id twice from being moved or counted twice.
        foreach (var taskId in taskIds.Distinct())
        {
            if (session.TaskIds.Contains(taskId))
            {
                continue;
            }
            var task = await _taskService.GetTaskAsync(taskId, ct);
            if (task is not null)
            {
                RequireJoinable(session, task);
                // A non-null result is another cached session the task may be taken from. The
                // removal is deferred until the repos have been admitted.
                if (RequireMovable(session, task) is { } from)
                {
                    leaving.Add((from, taskId));
                }
            }
            toAdd.Add((taskId, task));
        }

        // Before the ids are written down: a task whose repo has no branch yet is put
        // on one now, with the same slug every other repo of this session gets, so an
        // agent running over it can see it.
        await AdmitReposAsync(session, toAdd.Select(entry => entry.Task).OfType<CerberusTask>(), ct);

        // Each source session loses all of its moved tasks in one pass, has its repos recomputed
        // and is persisted. No event is published per source; only the change event at the end
        // announces it.
        foreach (var move in leaving.GroupBy(entry => entry.From))
        {
            var moved = move.Select(entry => entry.TaskId).ToHashSet();
            move.Key.TaskIds = move.Key.TaskIds.Where(id => !moved.Contains(id)).ToList();
            ReconcileRepos(move.Key, await SessionTasksAsync(move.Key, ct));
            await _repository.UpsertAsync(move.Key);
        }

        var added = 0;
        foreach (var (taskId, task) in toAdd)
        {
            // Appended one at a time in input order, with a fresh list built each time.
            session.TaskIds = [.. session.TaskIds, taskId];
            if (task is not null)
            {
                // Only a task found in the store has its SessionId pointed here.
                task.SessionId = sessionId;
                await _taskService.UpdateTaskAsync(task, ct);
            }
            added++;
        }

        // A batch made up only of ids already present returns 0 and writes or publishes nothing.
        if (added > 0)
        {
            await _repository.UpsertAsync(session);
            await _messageBus.PublishAsync(new SessionsChangedEvent());
        }
        return added;
    }

    /// <summary>
    /// Batch form of removal: each found task also has its SessionId cleared, and repos are
    /// recomputed once after the loop. Ids not in the session are ignored and not counted.
    /// </summary>
    public async Task<int> RemoveTasksFromSessionAsync(Guid sessionId, IEnumerable<Guid> taskIds, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }
        RequireNotStarting(session);

        if (session.Status == SessionStatus.Running)
        {
            throw new InvalidOperationException($"Cannot remove tasks from a running session.");
        }

        var removed = 0;
        foreach (var taskId in taskIds)
        {
            if (session.TaskIds.Contains(taskId))
            {
                session.TaskIds = session.TaskIds.Where(id => id != taskId).ToList();

                var task = await _taskService.GetTaskAsync(taskId, ct);
                if (task is not null)
                {
                    task.SessionId = null;
                    await _taskService.UpdateTaskAsync(task, ct);
                }
                removed++;
            }
        }

        if (removed > 0)
        {
            // Recomputed only when something left. Repos that already have a branch stay even when
            // no task points at them any more.
            ReconcileRepos(session, await SessionTasksAsync(session, ct));
            await _repository.UpsertAsync(session);
            await _messageBus.PublishAsync(new SessionsChangedEvent());
        }

        return removed;
    }

    /// <summary>
    /// Each session's start is guarded by its _starting marker, which is removed in finally so that
    /// a failed start can be retried. A second concurrent call throws at once instead of waiting.
    /// </summary>
    public async Task StartSessionAsync(Guid sessionId, int agentCount = 1, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }
        // Two Starts could read the same Status and each publish SessionStartedEvent.
        if (!_starting.TryAdd(sessionId, 0))
        {
            throw new InvalidOperationException($"{session.Name} is already starting.");
        }
        try
        {
            await StartAsync(session, ct);
        }
        finally
        {
            _starting.TryRemove(sessionId, out _);
        }
    }

    /// <summary>
    /// Preconditions run from cheap to costly, and all of them run before any branch or worktree is
    /// made: status, task count, agent readiness, a ready pending unassigned task, then the tool
    /// server. The session only becomes Running after every branch exists.
    /// </summary>
    private async Task StartAsync(Session session, CancellationToken ct)
    {
        if (session.Status is not (SessionStatus.Created or SessionStatus.Paused))
        {
            throw new InvalidOperationException($"Cannot start a session in status: {session.Status}");
        }

        if (session.TaskIds.Count == 0)
        {
            throw new InvalidOperationException("Cannot start a session with no tasks.");
        }

        // Checked before any worktrees or branches exist.
        await _readiness.EnsureCanRunAsync(ct);

        // The full task list is kept, because readiness judges each task against the others.
        var allTasks = await _taskService.LoadTasksAsync(ct);
        var sessionTasks = allTasks.Where(t => session.TaskIds.Contains(t.Id)).ToList();
        var unassigned = sessionTasks
            .Where(t => t.AssignedAgentId is null && t.Status == TaskStatus.Pending)
            .ToList();

        if (unassigned.Count == 0)
        {
            throw new InvalidOperationException("No unassigned pending tasks in session.");
        }

        // When IsReady is false for every unassigned pending task, the start is refused; one ready
        // task is enough to pass.
        if (unassigned.All(task => !TaskReadiness.IsReady(task, allTasks)))
        {
            throw new InvalidOperationException("Every pending task is waiting on another task.");
        }

        // Checked before worktrees and branches are cut: agents need the tool server
        // to report that they are done.
        if (await _toolServer.EnsureRunningAsync(ct) is null)
        {
            throw new InvalidOperationException(
                "Cerberus's tool server could not start, and agents need it to say they are done.");
        }

        // Reconcile before branching: any repo this session's tasks target but the
        // session has not yet put in its contract gets an entry now, so the branch loop
        // below has a branch to cut for it.
        ReconcileRepos(session, sessionTasks);
        await EnsureBranchesAsync(session, ct);

        session.Status = SessionStatus.Running;
        // StartedAt keeps its first value across pause and restart. CompletedAt and LastError are
        // cleared, so a resumed session shows no finish time or earlier error.
        session.StartedAt ??= DateTime.UtcNow;
        session.CompletedAt = null;
        session.LastError = null;

        await _repository.UpsertAsync(session);
        await _messageBus.PublishAsync(new SessionStartedEvent(session.Id));
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// Does nothing unless the session is Running. Pausing also stamps CompletedAt, which the next
    /// StartAsync clears, and both the paused and stopped events are published.
    /// </summary>
    public async Task StopSessionAsync(Guid sessionId, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }

        if (session.Status != SessionStatus.Running)
        {
            return;
        }

        session.Status = SessionStatus.Paused;
        session.CompletedAt = DateTime.UtcNow;
        await _repository.UpsertAsync(session);

        await _messageBus.PublishAsync(new SessionPausedEvent(sessionId));
        await _messageBus.PublishAsync(new SessionStoppedEvent(sessionId));
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// Tears down a session in any status, publishing the deleting event before anything is
    /// stopped. Agent stops, worktree deletions and transcript cleanup each ignore their own
    /// exceptions so the rest can continue. Task lookups, detaching, the repository delete and
    /// publishing are not caught.
    /// </summary>
    public async Task DeleteSessionAsync(Guid sessionId, bool deleteWorktrees = false, CancellationToken ct = default)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            throw new InvalidOperationException($"Session not found: {sessionId}");
        }

        var sessionName = session.Name;

        await _messageBus.PublishAsync(new SessionDeletingEvent(sessionId));
        // Agents are stopped only for a Running session, and each stop is tried even if an earlier
        // one threw.
        if (session.Status == SessionStatus.Running)
        {
            foreach (var agentId in session.AgentIds.ToList())
            {
                try
                {
                    await _sessionService.StopSessionAsync(agentId, ct);
                }
                catch
                {
                }
            }
        }

        foreach (var taskId in session.TaskIds.ToList())
        {
            var task = await _taskService.GetTaskAsync(taskId, ct);
            if (task is not null)
            {
                // Task worktrees are force-deleted only when asked, and DetachFromSessionAsync
                // receives the same flag.
                if (deleteWorktrees && task.WorktreeId is not null)
                {
                    try
                    {
                        await _worktreeService.DeleteWorktreeAsync(task.WorktreeId.Value, force: true, ct);
                    }
                    catch
                    {
                    }
                }

                await _taskService.DetachFromSessionAsync(taskId, deleteWorktrees, ct);
            }
        }

        // Removes the session-level repo worktrees that EnsureBranchesAsync cut, separately from
        // per-task ones; repos with no worktree yet are skipped by OfType.
        if (deleteWorktrees)
        {
            foreach (var worktreeId in session.Repos.Select(repo => repo.WorktreeId).OfType<Guid>())
            {
                try
                {
                    await _worktreeService.DeleteWorktreeAsync(worktreeId, force: true, ct);
                }
                catch
                {
                }
            }
        }

        // Transcripts are deleted for each agent session before the agent-session rows. If any
        // step throws, the rest of this block is skipped and deletion goes on.
        try
        {
            var agentSessions = await _agentSessionRepository.GetBySessionAsync(sessionId);
            foreach (var agentSession in agentSessions)
            {
                await _transcriptStore.DeleteAsync(agentSession.Id, ct);
            }
            await _agentSessionRepository.DeleteBySessionAsync(sessionId);
        }
        catch
        {
        }

        // The cache entry is removed only after the repository delete returns, so a delete that
        // throws leaves the session in the cache.
        await _repository.DeleteAsync(sessionId);
        _sessions.TryRemove(sessionId, out _);

        await _messageBus.PublishAsync(new SessionDeletedEvent(sessionId, sessionName));
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// An unknown session id is ignored and nothing is written.
    /// </summary>
    public async Task AddAgentAsync(Guid sessionId, Guid agentId)
    {
        if (_sessions.TryGetValue(sessionId, out var session))
        {
            session.AgentIds = [.. session.AgentIds, agentId];
            await _repository.UpsertAsync(session);
            await _messageBus.PublishAsync(new SessionsChangedEvent());
        }
    }

    /// <summary>
    /// Unknown ids return quietly. The current status is not checked, so the session ends Completed
    /// or Landed whatever state it was in.
    /// </summary>
    public async Task CompleteSessionAsync(Guid sessionId)
    {
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            return;
        }

        // When every repo with tasks in this session has landed, the session is
        // Landed. Otherwise it is Completed, and landing its last repo moves it on.
        session.Status = await EveryRepoWithTasksLandedAsync(session)
            ? SessionStatus.Landed : SessionStatus.Completed;
        // Restamped on every call.
        session.CompletedAt = DateTime.UtcNow;

        await _repository.UpsertAsync(session);
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// Records one repo's landing and ignores unknown sessions or repos the session does not hold.
    /// Only a Completed session is moved to Landed here; a Running one keeps its status and can
    /// become Landed later through CompleteSessionAsync.
    /// </summary>
    public async Task RecordLandingAsync(Guid sessionId, Guid projectId, SessionLanding landing)
    {
        if (!_sessions.TryGetValue(sessionId, out var session) || session.RepoFor(projectId) is not { } repo)
        {
            return;
        }
        repo.Landing = landing;

        // Landing the last repo a finished session was waiting on is what finishes it.
        if (session.Status == SessionStatus.Completed && await EveryRepoWithTasksLandedAsync(session))
        {
            session.Status = SessionStatus.Landed;
        }

        await _repository.UpsertAsync(session);
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// Sets the branch that a repo's session branch will be cut from, with surrounding whitespace
    /// trimmed. Blank input resets it to null, so EnsureBranchesAsync falls back to the project's
    /// default branch. An unknown session reports the same repo error as a missing repo.
    /// </summary>
    public async Task SetBaseBranchAsync(Guid sessionId, Guid projectId, string baseBranch, CancellationToken ct = default)
    {
        var session = _sessions.TryGetValue(sessionId, out var found) ? found : null;
        if (session?.RepoFor(projectId) is not { } repo)
        {
            throw new InvalidOperationException("That repo is not part of the session.");
        }

        RequireNotStarting(session);

        // The session's branch already exists, so it has no base left to choose.
        if (repo.BranchName is not null)
        {
            throw new InvalidOperationException("The repo's session branch already exists, so its base branch cannot change.");
        }
        repo.BaseBranch = string.IsNullOrWhiteSpace(baseBranch) ? null : baseBranch.Trim();

        await _repository.UpsertAsync(session);
        await _messageBus.PublishAsync(new SessionsChangedEvent());
    }

    /// <summary>
    /// Checks the joining task itself: it must target a repo, and that repo must not already have
    /// landed in this session. A repo the session does not hold yet passes the second check.
    /// </summary>
    private static void RequireJoinable(Session session, CerberusTask task)
    {
        if (task.TargetProjectId is null)
        {
            throw new InvalidOperationException($"'{task.Title}' has no repo, so it cannot join a session.");
        }
        if (session.RepoFor(task.TargetProjectId)?.Landing is not null)
        {
            throw new InvalidOperationException($"'{task.Title}' belongs to {task.TargetProjectName ?? "a repo"}, which has already landed in {session.Name}. Add it to another session.");
        }
    }

    // Returns the session the task is leaving, or null when it leaves none.
    private Session? RequireMovable(Session session, CerberusTask task)
    {
        Session? current;
        // Null when the task has no session, is already in this one, or names a session that is
        // not cached; such tasks are simply attached.
        if (task.SessionId is not Guid id || id == session.Id || !_sessions.TryGetValue(id, out current))
        {
            return null;
        }
        // A task leaves its old session only while it is Pending and unassigned, the old session
        // is not running, and that session's start is not in flight.
        if (task.Status != TaskStatus.Pending || task.AssignedAgentId is not null)
        {
            throw new InvalidOperationException($"'{task.Title}' has already been worked on in {current.Name}, so it stays there.");
        }
        if (current.Status == SessionStatus.Running)
        {
            throw new InvalidOperationException($"'{task.Title}' is in {current.Name}, which is running. Pause that session before moving the task.");
        }
        RequireNotStarting(current);
        return current;
    }

    // Refuses changes to a session while its start is in flight.
    private void RequireNotStarting(Session session)
    {
        if (_starting.ContainsKey(session.Id))
        {
            throw new InvalidOperationException($"{session.Name} is starting. Try again in a moment.");
        }
    }

    // Gives every repo the joining tasks target an entry on the session, and on a
    // session that has already started, cuts its branch right away.
    private async Task AdmitReposAsync(
        Session session, IEnumerable<CerberusTask?> tasks, CancellationToken ct)
    {
        // Deduped: a batch can carry two tasks over the same repo.
        var existing = session.Repos;
        // Only repos the session lacks become new entries. The existing list is kept aside so that
        // a failed branch cut can fall back to it plus the joiners that did get a branch.
        var joining = tasks
            .OfType<CerberusTask>()
            .Select(task => task.TargetProjectId)
            .OfType<Guid>()
            .Distinct()
            .Where(id => session.RepoFor(id) is null)
            .Select(id => new SessionRepo { ProjectId = id })
            .ToList();
        if (joining.Count == 0)
        {
            return;
        }
        // Not persisted here: AddTasksToSessionAsync still has tasks to attach.
        session.Repos = [.. existing, .. joining];

        // A session that has never started gets its branches in StartAsync, so the new entries are
        // left without one for now.
        if (session.StartedAt is null)
        {
            return;
        }
        try
        {
            await EnsureBranchesAsync(session, ct);
        }
        catch
        {
            // Every branch cut before the failure stays, and a retry needs nothing
            // undone.
            session.Repos = [.. existing, .. joining.Where(repo => repo.BranchName is not null)];
            await _repository.UpsertAsync(session);
            throw;
        }
    }

    /// <summary>
    /// Makes Repos match the given tasks' targets. Entries for a wanted project or with a branch
    /// are kept in order, and wanted projects with no entry get a fresh one at the end. Example:
    /// repos X (branched) and Y (unbranched) with tasks now targeting only Z gives X, Z. Tasks with
    /// no target are ignored.
    /// </summary>
    private static void ReconcileRepos(Session session, IEnumerable<CerberusTask> sessionTasks)
    {
        var wanted = sessionTasks
            .Select(task => task.TargetProjectId)
            .OfType<Guid>()
            .ToHashSet();
        session.Repos = session.Repos
            // A repo something ran in stays in the contract even with no task left
            // pointing at it: its branch and commit are what the work becomes. Dropping
            // the entry with the task orphaned both - committed work nothing could land.
            .Where(repo => wanted.Contains(repo.ProjectId) || repo.BranchName is not null)
            .Concat(wanted
                .Where(id => session.RepoFor(id) is null)
                .Select(id => new SessionRepo { ProjectId = id }))
            .ToList();
    }

    /// <summary>
    /// Cuts a branch and worktree for each repo that has no branch. The first time, one slug is
    /// chosen across all pending repos' paths from the session name. Later calls pass that slug as
    /// the request, one repo at a time.
    /// </summary>
    private async Task EnsureBranchesAsync(Session session, CancellationToken ct)
    {
        var pending = session.Repos.Where(repo => repo.BranchName is null).ToList();
        if (pending.Count == 0)
        {
            return;
        }

        // Keyed by project id, so the repo list must hold each project once, which AdmitReposAsync
        // and ReconcileRepos keep true; a duplicate would make ToDictionary throw.
        var paths = pending
            .ToDictionary(repo => repo.ProjectId, repo => _workspaceService.GetProject(repo.ProjectId).Path);

        // A slug already chosen for this session is reused, so the session's branch
        // carries the same name in every repo where that is free.
        var established = session.Repos.FirstOrDefault(repo => repo.BranchSlug is not null)?.BranchSlug;
        var shared = established
            ?? await _branches.ChooseSessionSlugAsync([.. paths.Values], session.Name, ct);

        foreach (var repo in pending)
        {
            var path = paths[repo.ProjectId];
            // A base set through SetBaseBranchAsync is used as is; otherwise the project's default
            // branch is looked up and stored.
            repo.BaseBranch ??= await _projectService.GetDefaultBranchAsync(path, ct);
            repo.BranchSlug = established is null
                ? shared
                : await _branches.ChooseSessionSlugAsync([path], shared, ct);

            var worktree = await _worktreeService.CreateWorktreeForProjectAsync(
                repo.ProjectId, repo.BranchSlug, repo.BaseBranch, ct);
            // The branch name is taken from the created worktree, not from the slug.
            repo.BranchName = worktree.Branch;
            repo.WorktreeId = worktree.Id;

            // Persisted after each repo, so a failure keeps the branches already cut.
            await _repository.UpsertAsync(session);
        }
    }

    /// <summary>
    /// Loads every task and keeps those whose id is in the session's list; ids with no task record
    /// drop out.
    /// </summary>
    private async Task<List<CerberusTask>> SessionTasksAsync(Session session, CancellationToken ct = default)
        => (await _taskService.LoadTasksAsync(ct)).Where(task => session.TaskIds.Contains(task.Id)).ToList();

    /// <summary>
    /// False when no session task targets a repo the session holds, so a session whose tasks name
    /// no held repo ends Completed, not Landed. Repos kept only for their branch, with no task
    /// pointing at them, do not need to land.
    /// </summary>
    private async Task<bool> EveryRepoWithTasksLandedAsync(Session session)
    {
        var sessionTasks = await SessionTasksAsync(session);
        var withTasks = sessionTasks.Select(task => task.TargetProjectId).OfType<Guid>().ToHashSet();
        var reposWithTasks = session.Repos.Where(repo => withTasks.Contains(repo.ProjectId)).ToList();
        return reposWithTasks.Count > 0 && reposWithTasks.All(repo => repo.Landing is not null);
    }

    /// <summary>
    /// Returns the cached instance itself, or null for an unknown id.
    /// </summary>
    public Session? GetSession(Guid id)
        => _sessions.TryGetValue(id, out var session) ? session : null;

    /// <summary>
    /// A snapshot list of the cached sessions, in the dictionary's enumeration order, which
    /// ConcurrentDictionary does not define.
    /// </summary>
    public IReadOnlyList<Session> GetSessions()
        => _sessions.Values.ToList();
}

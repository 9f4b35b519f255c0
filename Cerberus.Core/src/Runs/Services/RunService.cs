using Cerberus.Core.Landing;
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Agents;
using Cerberus.Core.Orchestration;
using Microsoft.Extensions.Logging;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Core.Runs.Services;

/// <summary>
/// <c>TaskService</c> shaped for the run UI: where <c>TaskService</c> returns whole
/// <see cref="CerberusTask"/> objects and leaves the caller to assemble them, this
/// returns finished <see cref="RunSummary"/> values and owns the dispatch sequence.
/// </summary>
internal sealed class RunService : IRunService
{
    private readonly ISessionManager _sessions;
    private readonly ITaskService _tasks;
    private readonly ISessionService _agents;
    private readonly IWorkspaceService _workspaces;
    private readonly IAgentReadiness _readiness;
    private readonly IAgentCapacity _capacity;
    private readonly ISessionOrchestrator _orchestrator;
    private readonly ILogger<RunService> _logger;

    private const string BusyMessage = "This run is busy. Send your message once it is ready to review.";

    public RunService(
        ISessionManager sessions, ITaskService tasks, ISessionService agents,
        IWorkspaceService workspaces, IAgentReadiness readiness, IAgentCapacity capacity,
        ISessionOrchestrator orchestrator, ILogger<RunService> logger)
    {
        _sessions = sessions;
        _tasks = tasks;
        _agents = agents;
        _workspaces = workspaces;
        _readiness = readiness;
        _capacity = capacity;
        _orchestrator = orchestrator;
        _logger = logger;
    }

    /// <summary>
    /// Creates the three things a run is and nothing else: a Run session to own it, the work
    /// item it does, and the connection that joins them.
    ///
    /// The ordering is: <b>create the session, then the task it holds, then
    /// <see cref="ISessionManager.StartSessionAsync"/>.</b> The session is only started once
    /// its task is attached. The model goes on the task before the base branch goes on the
    /// session: the first is part of the work item, the second is per-repo and lives on the
    /// session.
    ///
    /// Readiness is checked <b>here, before anything is created</b>, so a run refused for a
    /// missing account or an installing agent leaves nothing behind to dismiss. A failure
    /// <i>after</i> something exists is rolled back rather than left as a broken run to
    /// explain to the user.
    /// </summary>
    public async Task<Session> DispatchAsync(RunRequest request, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(request.Instruction))
        {
            throw new RunRefusedException("Write what the run should do.");
        }
        var workspace = _workspaces.CurrentWorkspace;
        // The requested project has to be in the current workspace; with no workspace open, every
        // dispatch is refused.
        if (workspace is null || !workspace.Projects.Any(p => p.Id == request.ProjectId))
        {
            throw new RunRefusedException("That repo is not in the open workspace.");
        }

        // Readiness failures come as InvalidOperationException and are reworded for the user; any
        // other exception from the check passes through unchanged.
        try
        {
            await _readiness.EnsureCanRunAsync(ct);
        }
        catch (InvalidOperationException ex)
        {
            throw new RunRefusedException(ex.Message);
        }

        // The title and the description are the same words: a run's work item is named by
        // its opening instruction, and the description is that instruction as written.
        var title = RunNames.FromInstruction(request.Instruction);
        // Both start null so the catch can tell which steps ran: a session that exists with no
        // task yet is still rolled back on its own.
        Session? run = null;
        CerberusTask? task = null;
        try
        {
            run = await _sessions.CreateRunAsync(title, ct);

            task = await _tasks.CreateTaskAsync(new CreateTaskRequest(
                title,
                request.Instruction,
                request.ProjectId), ct);

            await _sessions.AddTasksToSessionAsync(run.Id, [task.Id], ct);

            if (request.Model is not null || request.Effort is not null)
            {
                await _tasks.SetModelAsync(task.Id, request.Model, request.Effort, ct);
            }
            if (!string.IsNullOrWhiteSpace(request.BaseBranch))
            {
                await _sessions.SetBaseBranchAsync(run.Id, request.ProjectId, request.BaseBranch, ct);
            }

            // Starting comes last, once the task, model and base branch are attached; a failure in
            // any earlier step leaves nothing running to undo.
            await _sessions.StartSessionAsync(run.Id, 1, ct);
            return run;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dispatching a run failed");
            // Rollback swallows its own failures, so the exception rethrown below is always the
            // one from the dispatch itself.
            await RollBackAsync(run, task);
            // A refusal passes through with its own wording; any other failure becomes one generic
            // sentence, with the detail kept in the log above.
            throw ex is RunRefusedException ? ex : new RunRefusedException(
                "The run could not start. See the log for details.");
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<RunSummary>> GetRunsAsync(CancellationToken ct = default)
    {
        // With no open workspace this is null, and only runs whose WorkspaceId is also null match.
        var workspaceId = _workspaces.CurrentWorkspace?.Id;

        // A run belongs to the workspace it was dispatched in.
        var runs = _sessions.GetSessions()
            .Where(s => s.Kind == SessionKind.Run && s.WorkspaceId == workspaceId)
            .OrderByDescending(s => s.CreatedAt);

        var summaries = new List<RunSummary>();
        foreach (var run in runs)
        {
            summaries.Add(await SummariseAsync(run, ct));
        }
        return summaries;
    }

    /// <inheritdoc />
    public async Task<RunSummary?> GetRunAsync(Guid runId, CancellationToken ct = default)
    {
        var run = _sessions.GetSession(runId);
        // An id that exists but is not a Run session gives null, the same answer as an unknown id.
        return run?.Kind == SessionKind.Run ? await SummariseAsync(run, ct) : null;
    }

    /// <inheritdoc />
    public async Task ReopenAsync(Guid runId, string message, CancellationToken ct = default)
    {
        var run = await GetRunAsync(runId, ct)
                  ?? throw new RunRefusedException("That run no longer exists.");

        // Merged local: the branch is gone and there is nothing to ship again, so the error
        // names the only thing the user can do rather than repeating the refusal in prose.
        if (run.Run.RepoFor(run.Task?.TargetProjectId) is { Landing.Method: LandingMethod.MergeLocally } repo)
        {
            throw new RunRefusedException(
                $"This run was merged into {repo.BaseBranch}. Start a new run to change it.");
        }
        // A run without a task is refused with the busy message too, even when its state alone
        // would allow a reopen.
        if (!RunState.CanReopen(run.Status, run.Landing, run.Agent) || run.Task is null)
        {
            throw new RunRefusedException(BusyMessage);
        }

        try
        {
            await _orchestrator.ReopenRunAsync(runId, message);
        }
        catch (InvalidOperationException ex)
        {
            // The orchestrator's own guard refused the reopen; the user sees the same
            // sentence as when the run is busy.
            _logger.LogInformation(ex, "Reopening run {RunId} was refused", runId);
            throw new RunRefusedException(BusyMessage);
        }
    }

    /// <inheritdoc />
    public async Task<PlanSeed> PromoteAsync(Guid runId, CancellationToken ct = default)
    {
        var run = await GetRunAsync(runId, ct)
                  ?? throw new RunRefusedException("That run no longer exists.");
        if (!RunState.CanPromote(run.Status, run.Landing) || run.Task is not { } task)
        {
            throw new RunRefusedException(
                "Only a run that needs planning, is blocked or is paused can become a plan.");
        }

        // Whatever was drafted is seeding text, not an object the run keeps.
        var branch = task.BranchName ?? run.Run.RepoFor(task.TargetProjectId)?.BranchName ?? string.Empty;
        var seed = PlanSeed.FromRun(run.Run.WorkspaceId, task.Body, branch, task.PlanningFindings);

        // The work item is marked Completed, then the run itself is marked as promoted.
        await _tasks.ReconcileAgentStatusAsync(
            task.Id, TaskStatus.Completed, false,
            new TaskChangeSource(TaskActor.Person, null, "Promoted to plan"), ct);
        await _sessions.MarkPromotedAsync(runId, ct);
        return seed;
    }

    private async Task<RunSummary> SummariseAsync(Session run, CancellationToken ct)
    {
        // Only the first task id is read; a run whose task list is empty is summarised with a null
        // task.
        var task = run.TaskIds.Count > 0
            ? await _tasks.GetTaskAsync(run.TaskIds[0], ct)
            : null;

        var agents = run.AgentIds
            .Select(id => _agents.GetSession(id))
            .OfType<AgentSession>()
            .ToList();
        // The last agent id is taken as the current agent; the list built above covers every
        // agent, because cost counts all of them.
        var agent = run.AgentIds.Count > 0 ? _agents.GetSession(run.AgentIds[^1]) : null;

        // The status depends on free agent capacity as well as on the run, so the same run can
        // summarise differently from call to call.
        var status = RunState.Of(run, task, agent, _capacity.Free > 0);

        var cost = SessionCost.Of(run, agents, task is null ? [] : [task]);

        return new RunSummary(run, task, agent, RepoOf(task), status, cost);
    }

    private WorkspaceProject? RepoOf(CerberusTask? task)
    {
        if (task?.TargetProjectId is not { } projectId)
        {
            return null;
        }
        try
        {
            return _workspaces.GetProject(projectId);
        }
        catch (Exception)
        {
            // The repo was removed from the workspace after the run ran. The run still
            // happened and should still be listed, without a repo line to draw.
            return null;
        }
    }

    /// <summary>
    /// Undo a dispatch that failed part way, so Dispatch is all-or-nothing.
    ///
    /// A half-made run is not a harmless orphan: it is a Run session the run list would show,
    /// possibly with no work item under it. A step that fails here is logged and swallowed:
    /// it must not mask the error the caller is about to see, which is why this is a separate
    /// method and not the throw itself.
    /// </summary>
    private async Task RollBackAsync(Session? run, CerberusTask? task)
    {
        try
        {
            if (run is not null)
            {
                await _sessions.DeleteSessionAsync(run.Id);
            }
            if (task is not null)
            {
                await _tasks.DeleteTaskAsync(task.Id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rolling back a failed run dispatch failed");
        }
    }
}

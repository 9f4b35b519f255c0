using System.Collections.Concurrent;
using System.Text;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Persistence;
using Cerberus.Core.Storage;
using Cerberus.Core.Tasks.Events;
using Cerberus.Core.Workspaces;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Tasks.Services;

/// <summary>
/// Persists tasks in the workspace database, and mirrors each one into its project's
/// tasks folder as a markdown file (with the ID in an HTML comment)
/// so an agent working in a worktree can read and update the right task.
/// </summary>
internal sealed class TaskService : ITaskService
{
    private const string TaskIdCommentPrefix = "<!-- task:";

    private readonly IWorkspaceService _workspaceService;
    private readonly StoragePaths _paths;
    private readonly IMessageBus _messageBus;
    private readonly ITaskRepository _repository;
    private readonly ITaskHistoryRepository _history;
    private readonly ILogger<TaskService> _logger;

    /// <summary>
    /// The last sequence handed out, process-wide — so two services sharing a database (a test
    /// fixture's two workspace services, say) can't hand the same ordinal to two rows and override
    /// each other's history order.
    /// </summary>
    private static long _lastSequence;

    /// <summary>
    /// Status moves for the same task run one at a time. The orchestrator, plan runs, the planning
    /// critic and agent tools all report status; without serialising them a stale read can
    /// overwrite a fresher change.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _taskLocks = new();

    public TaskService(
        IWorkspaceService workspaceService,
        StoragePaths paths,
        IMessageBus messageBus,
        ITaskRepository repository,
        ITaskHistoryRepository history,
        ILogger<TaskService> logger)
    {
        _workspaceService = workspaceService;
        _paths = paths;
        _messageBus = messageBus;
        _repository = repository;
        _history = history;
        _logger = logger;
    }

    public async Task<IReadOnlyList<CerberusTask>> LoadTasksAsync(CancellationToken ct = default)
    {
        var tasks = await LoadWorkspaceTasksAsync(ct);
        return tasks.OrderByDescending(t => t.Priority).ThenBy(t => t.CreatedAt).ToList();
    }

    public async Task<CerberusTask> CreateTaskAsync(CreateTaskRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Title);

        // Work items always live inside a workspace. Resolve it up-front so slug/path
        // collisions check the same folder we will write into.
        var workspace = _workspaceService.CurrentWorkspace
            ?? throw new InvalidOperationException("No workspace is open.");

        // The repo the task belongs to; a task is never project-agnostic.
        var project = _workspaceService.GetProject(request.TargetProjectId);

        var folder = _paths.TasksFolder(workspace, project);
        Directory.CreateDirectory(folder);

        var task = new CerberusTask
        {
            Id = Guid.NewGuid(),
            WorkspaceId = workspace.Id,
            Title = request.Title,
            Body = request.Body,
            Priority = request.Priority,
            Tags = request.Tags?.ToList() ?? new(),
            SourcePlanId = request.SourcePlanId,

            // The repo the task was created for — every agent's work for the task belongs here
            TargetProjectId = project.Id,
            TargetProjectName = project.Name,

            Status = TaskStatus.Pending,
            CreatedAt = DateTime.UtcNow,
        };

        // A title made only of separators or invalid characters gives an empty slug, so the file
        // is named ".md".
        var slug = SanitizeFileName(request.Title);
        task.MarkdownPath = $"{slug}.md";

        // Avoid collisions on disk (per repo folder).
        var suffix = 1;
        // Probes for a free name one suffix at a time: title.md, then title-1.md, title-2.md and
        // so on. Only files already on disk count, so two creates running at once can still pick
        // the same name.
        while (File.Exists(Path.Combine(folder, task.MarkdownPath)))
        {
            task.MarkdownPath = $"{slug}-{suffix++}.md";
        }

        // The row is saved before the file is written. If the write throws, the task stays in the
        // database with no markdown file.
        await _repository.UpsertAsync(task);

        await WriteMarkdownFileAsync(Path.Combine(folder, task.MarkdownPath), task, ct);

        // A plan generating a task is Cerberus acting, not the person — the badge distinguishes
        // the two. The source plan's title rides along as the reason.
        var origin = request.SourcePlanTitle is { } planTitle
            ? new TaskChangeSource(TaskActor.Cerberus, null, $"Generated from plan {planTitle}")
            : TaskChangeSource.Person();
        // A null from marks the task's first history row.
        await RecordAsync(task, null, origin);

        await _messageBus.PublishAsync(
            new TaskCreatedEvent(task.Id, task.Title, task.Priority));

        return task;
    }

    public async Task UpdateTaskAsync(CerberusTask task, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(task);

        var saved = await WithTaskLockAsync(task.Id, async () =>
        {
            // Re-reads under the lock so the edit lands on the latest stored row, not on whatever
            // state the caller loaded earlier.
            var stored = await _repository.GetAsync(task.Id);
            // An unknown id is stored as handed, whole, because there is no row to merge the edit
            // into.
            if (stored is null)
            {
                await _repository.UpsertAsync(task);
                return task;
            }

            // Mirror the fields the task detail can actually set onto the stored row and
            // write *that*. Persisting this call's object as handed (an earlier shape)
            // wiped out from the row every field the editor never shows — worktree,
            // branch, status, model, token counts, verify rounds — and the status
            // history's last row with them, which is what shows the task as Pending in
            // the task list while the board it's moved on has it In Review.
            stored.Title = task.Title;
            stored.Body = task.Body;
            stored.Priority = task.Priority;
            stored.Tags = task.Tags;
            // Goes through SetSession so the join time moves only when the session really changes.
            SetSession(stored, task.SessionId);
            await _repository.UpsertAsync(stored);
            return stored;
        });

        // Written after the lock is released. A task whose repo is no longer in the open workspace
        // keeps its database row changes but gets no file rewrite.
        var filePath = TryGetFilePath(saved);
        if (filePath is not null)
        {
            await WriteMarkdownFileAsync(filePath, saved, ct);
        }

        await _messageBus.PublishAsync(
            new TaskUpdatedEvent(saved.Id, saved.Title, saved.Status, saved.Status));
    }

    public Task DetachFromSessionAsync(Guid taskId, bool forgetWorktree, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId);
            if (task is null)
            {
                return;
            }

            SetSession(task, null);
            task.AssignedAgentId = null;
            task.AssignedAgentName = null;
            if (forgetWorktree)
            {
                task.WorktreeId = null;
                task.BranchName = null;
            }

            await _repository.UpsertAsync(task);
            await _messageBus.PublishAsync(
                new TaskUpdatedEvent(task.Id, task.Title, task.Status, task.Status));
        });

    public Task<CerberusTask> ChangeStatusAsync(Guid taskId, TaskStatus status, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");

            // The person's way to move a task being worked on: refused, so an agent's run and its
            // checkpoint can't both be right. Skipping someone else's task is the same rule by
            // another name — a person skips by holding everything in front of their own task.
            if (TaskOwnership.IsAgentOwned(task) && task.Status != status)
            {
                throw new InvalidOperationException(
                    $"Task '{task.Title}' is being worked on by {task.AssignedAgentName ?? "an agent"}. Stop the agent first.");
            }

            // Blocking records a reason — it's the first thing whoever reopens the task looks at.
            var source = status == TaskStatus.Blocked
                ? TaskChangeSource.Person("Blocked by you")
                : TaskChangeSource.Person();
            // The agent's assignment stays in place. Only a reopen clears it through this path.
            return await ApplyStatusAsync(task, status, clearAssignment: false, source, ct);
        });

    public Task<CerberusTask?> ReconcileAgentStatusAsync(
        Guid taskId, TaskStatus status, bool clearAssignment, TaskChangeSource source,
        CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId);
            if (task is null)
            {
                return null;
            }

            // A task deleted while its agent was still reporting yields null rather than a throw,
            // so a late report has nothing to fail on.
            return await ApplyStatusAsync(task, status, clearAssignment, source, ct);
        });

    public Task<CerberusTask> PickUpAsync(Guid taskId, TaskPickup pickup, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");

            // The session, agent and worktree are stamped even when no status change follows, so a
            // fix round still points at its current run.
            SetSession(task, pickup.SessionId);
            task.AssignedAgentId = pickup.AgentId;
            task.AssignedAgentName = pickup.AgentName;
            task.WorktreeId = pickup.WorktreeId;
            task.BranchName = pickup.Branch;

            // A fix round re-picks an In Progress task; the status is already where it
            // needs to be, and recording it again would log a change that never happened.
            if (task.Status == TaskStatus.InProgress)
            {
                await _repository.UpsertAsync(task);
                return task;
            }

            // An agent moving the task is the agent, not the person; the badge says who, the
            // reason says why, the agent's name says which of several.
            var source = new TaskChangeSource(TaskActor.Agent, pickup.AgentName, $"Picked up in {pickup.SessionName}");
            return await ApplyStatusAsync(task, TaskStatus.InProgress, clearAssignment: false, source, ct);
        });

    public Task RecordFinishAsync(Guid taskId, string summary, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            task.FinishSummary = summary;
            await _repository.UpsertAsync(task);
            return task;
        });

    public Task<CerberusTask> ReopenAsync(Guid taskId, string message, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            // Reopening needs both a terminal state (Completed, or Blocked once its agent let go)
            // and no agent assigned. A task sitting In Review cannot be reopened this way.
            if (task.Status is not (TaskStatus.Completed or TaskStatus.Blocked)
                || task.AssignedAgentId is not null)
            {
                throw new InvalidOperationException("Only a finished run with no agent working can be reopened.");
            }

            // A fresh run the reopener steers in plain words; any old critic findings it
            // already fixed must not leak into the new verification.
            task.PendingMessage = message;
            // Resets the verification count so the new run starts its rounds from zero.
            task.VerifyRounds = 0;
            task.PlanningFindings = null;
            return await ApplyStatusAsync(task, TaskStatus.Pending, clearAssignment: true,
                new TaskChangeSource(TaskActor.Person, null, "Reopened for changes"), ct);
        });

    public Task ClearPendingMessageAsync(Guid taskId, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            task.PendingMessage = null;
            await _repository.UpsertAsync(task);
            return task;
        });

    public Task RecordPlanningFindingsAsync(Guid taskId, string findings, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            task.PlanningFindings = findings;
            await _repository.UpsertAsync(task);
            return task;
        });

    public Task SetVerifyRoundsAsync(Guid taskId, int rounds, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            task.VerifyRounds = rounds;
            await _repository.UpsertAsync(task);
            return task;
        });

    public Task RecordReviewAsync(Guid taskId, TaskReview review, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            task.Review = review;
            // Accumulates across reviews, while Review keeps only the latest one.
            task.ReviewCostUsd += review.CostUsd;
            await _repository.UpsertAsync(task);
            await _messageBus.PublishAsync(
                new TaskUpdatedEvent(task.Id, task.Title, task.Status, task.Status));
        });

    public Task SetModelAsync(Guid taskId, Mythetech.Agents.Models.AgentModel? model,
        Mythetech.Agents.Models.AgentEffort? effort, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            task.ModelProvider = model?.Provider;
            task.ModelId = model?.Id;
            task.Effort = effort;
            await _repository.UpsertAsync(task);
            await _messageBus.PublishAsync(
                new TaskUpdatedEvent(task.Id, task.Title, task.Status, task.Status));
        });

    public Task SetDependenciesAsync(Guid taskId, IReadOnlyList<Guid> dependsOn, CancellationToken ct = default)
        => WithTaskLockAsync(taskId, async () =>
        {
            var task = await _repository.GetAsync(taskId)
                       ?? throw new InvalidOperationException($"Task not found: {taskId}");
            var all = await _repository.GetByWorkspaceAsync(task.WorkspaceId);
            // Checked against every task in the workspace before anything is written, so a refused
            // list leaves the stored dependencies as they were.
            var error = TaskReadiness.Validate(task, dependsOn, all);
            if (error is not null)
            {
                throw new InvalidOperationException(error);
            }

            // Duplicate ids are collapsed, and the order of first appearance is kept.
            task.DependsOn = dependsOn.Distinct().ToList();
            await _repository.UpsertAsync(task);
            await _messageBus.PublishAsync(
                new TaskUpdatedEvent(task.Id, task.Title, task.Status, task.Status));
        });

    public async Task<IReadOnlyList<TaskStatusChange>> GetHistoryAsync(Guid taskId, CancellationToken ct = default)
        => await _history.GetForTaskAsync(taskId);

    public async Task<IReadOnlyList<TaskStatusChange>> GetHistoryAsync(
        IEnumerable<Guid> taskIds, CancellationToken ct = default)
        => await _history.GetForTasksAsync(taskIds);

    private async Task<CerberusTask> ApplyStatusAsync(
        CerberusTask task, TaskStatus status, bool clearAssignment, TaskChangeSource source, CancellationToken ct)
    {
        var from = task.Status;
        task.Status = status;
        // StartedAt is set only once, so a task picked up again after a reopen keeps its first
        // start time.
        if (status == TaskStatus.InProgress && task.StartedAt is null)
        {
            task.StartedAt = DateTime.UtcNow;
        }

        // InReview counts as done for timing. A later move to Completed overwrites the stamp.
        if (status is TaskStatus.InReview or TaskStatus.Completed)
        {
            task.CompletedAt = DateTime.UtcNow;
        }

        if (clearAssignment)
        {
            task.AssignedAgentId = null;
            task.AssignedAgentName = null;
            SetSession(task, null);
        }

        // The row is committed before the history is written and the event is published, so a
        // failed history write cannot undo the move.
        await _repository.UpsertAsync(task);
        // The from value is captured before the assignment above, because the history needs the
        // status the task is leaving.
        await RecordAsync(task, from, source);

        await _messageBus.PublishAsync(
            new TaskUpdatedEvent(task.Id, task.Title, from, status));

        return task;
    }

    /// <summary>
    /// Runs a task's change under its lock, releasing the gate however the change turns
    /// out — a throw inside must not strand every later change for the task.
    /// </summary>
    private async Task<T> WithTaskLockAsync<T>(Guid taskId, Func<Task<T>> change)
    {
        // One gate per task id, created on first use and kept for the life of the service. Changes
        // to different tasks never wait on each other.
        var gate = _taskLocks.GetOrAdd(taskId, _ => new SemaphoreSlim(1, 1));
        // The wait ignores the caller's cancellation token, so a queued change always runs once
        // the gate frees.
        await gate.WaitAsync();
        try
        {
            return await change();
        }
        finally
        {
            gate.Release();
        }
    }

    private Task WithTaskLockAsync(Guid taskId, Func<Task> change)
        => WithTaskLockAsync<bool>(taskId, async () =>
        {
            await change();
            return true;
        });

    /// <summary>
    /// Writes one history row. Best-effort: the task change itself has already committed by the
    /// time this runs, and the history only powers the planning chart — a write that fails here
    /// must not turn a successful status change into an apparent error to the UI or an agent.
    /// </summary>
    private async Task RecordAsync(CerberusTask task, TaskStatus? from, TaskChangeSource source)
    {
        try
        {
            // Any failure here is logged and swallowed, so a status change can succeed with no row
            // in its history.
            await _history.AppendAsync(new TaskStatusChange
            {
                TaskId = task.Id,
                WorkspaceId = task.WorkspaceId,
                From = from,
                To = task.Status,
                At = UtcNowAtStorageResolution(),
                Sequence = NextSequence(),
                Actor = source.Actor,
                AgentName = source.AgentName,
                Reason = source.Reason,
            });
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Recording a status change for task {TaskId} failed", task.Id);
        }
    }

    /// <summary>
    /// A charting key distinct for every change the service has seen, in any service sharing this
    /// process's databases — two changes in the same tick must not tie, or the replay's order falls
    /// to an unordered lookup's whim.
    /// </summary>
    private static long NextSequence()
    {
        while (true)
        {
            var last = Interlocked.Read(ref _lastSequence);
            // Falls back to last + 1 when the clock has not moved past the previous value, or has
            // stepped back, so a sequence never repeats and never goes down within the process.
            // For example, with last at 1000 and a reading of 990 ticks, the next value is 1001.
            var next = Math.Max(DateTime.UtcNow.Ticks, last + 1);
            // Another thread may have taken a value between the read and this swap; the loop then
            // retries with the fresh value instead of returning a duplicate.
            if (Interlocked.CompareExchange(ref _lastSequence, next, last) == last)
            {
                return next;
            }
        }
    }

    /// <summary>
    /// Stamps the task's session, clearing the join time on unassignment.
    /// Callers persist.
    /// </summary>
    private static void SetSession(CerberusTask task, Guid? sessionId)
    {
        // Setting the same session again keeps the original join time rather than restamping it.
        if (task.SessionId == sessionId)
        {
            return;
        }

        task.SessionId = sessionId;
        task.JoinedSessionAt = sessionId is null ? null : UtcNowAtStorageResolution();
    }

    /// <summary>
    /// Utc time in the database's tick-free shape, so a stamp read through the query
    /// compares equal to the same stamp read off the object.
    /// </summary>
    private static DateTime UtcNowAtStorageResolution()
    {
        var now = DateTime.UtcNow;
        // Drops everything under a millisecond (10,000 ticks) so a stamp survives a round trip
        // through storage unchanged. For example, 123,456,789 ticks becomes 123,450,000.
        return new DateTime(now.Ticks - now.Ticks % 10000, DateTimeKind.Utc);
    }

    public async Task DeleteTaskAsync(Guid taskId, CancellationToken ct = default)
    {
        var task = await _repository.GetAsync(taskId)
                   ?? throw new InvalidOperationException($"Task not found: {taskId}");

        // The file is removed first. If a later step throws, the task row outlives its markdown.
        var filePath = TryGetFilePath(task);
        if (filePath is not null && File.Exists(filePath))
        {
            File.Delete(filePath);
        }

        // Deleting a task is a context change the orchestrator should hear about: the
        // readiness of every task that declared a dependency on it moves with the set of
        // completed ids it was checked against. Repair references before the delete so
        // each repair is an ordinary, publishable task update.
        var all = await _repository.GetByWorkspaceAsync(task.WorkspaceId);
        // The scan covers only the deleted task's own workspace.
        foreach (var dependentId in all.Where(t => t.DependsOn.Contains(taskId)).Select(t => t.Id))
        {
            // Each dependent is edited under its own lock. The deleted task's own lock is never
            // taken, so a status change racing the delete can still write it back.
            await WithTaskLockAsync(dependentId, async () =>
            {
                var dependent = await _repository.GetAsync(dependentId);
                // Remove returns false when a concurrent edit already dropped the reference, and
                // then nothing is written.
                if (dependent is not null && dependent.DependsOn.Remove(taskId))
                {
                    await _repository.UpsertAsync(dependent);
                }
            });
        }

        await _repository.DeleteAsync(taskId);

        // This bypasses UpdateTaskAsync (which raises its own TaskUpdatedEvent),
        // so the deletion needs its own event or the UI's task list never
        // learns the row is gone until it's rehydrated for some other reason.
        await _messageBus.PublishAsync(new TaskDeletedEvent(taskId));
    }

    public async Task<IReadOnlyList<CerberusTask>> GetTasksByStatusAsync(TaskStatus status, CancellationToken ct = default)
    {
        var tasks = await LoadWorkspaceTasksAsync(ct);
        return tasks.Where(t => t.Status == status).ToList();
    }

    public async Task<IReadOnlyList<CerberusTask>> GetAvailableTasksAsync(CancellationToken ct = default)
    {
        var tasks = await LoadWorkspaceTasksAsync(ct);
        // Only unassigned Pending tasks count. A Blocked task or an assigned one is never offered.
        return tasks.Where(t => t.AssignedAgentId == null && t.Status is TaskStatus.Pending).ToList();
    }

    public async Task<CerberusTask?> GetTaskAsync(Guid taskId, CancellationToken ct = default)
    {
        var task = await _repository.GetAsync(taskId);
        if (task is null)
        {
            return null;
        }

        await LoadBodyAsync(task, ct);

        return task;
    }

    public string GetTaskFilePath(CerberusTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        var workspace = _workspaceService.CurrentWorkspace
            ?? throw new InvalidOperationException("No workspace is open.");
        var projectId = task.TargetProjectId
            ?? throw new InvalidOperationException("The task has no repo.");
        var project = _workspaceService.GetProject(projectId);
        // Unlike TryGetFilePath, this throws when the workspace, repo or project is missing rather
        // than returning null.
        return Path.Combine(_paths.TasksFolder(workspace, project), task.MarkdownPath);
    }

    /// <summary>
    /// Gets the tasks of the current workspace, with each body read from its markdown
    /// file. Empty without a workspace — the call sites all tolerate that, and a task
    /// can only live under a workspace anyway.
    /// </summary>
    private async Task<List<CerberusTask>> LoadWorkspaceTasksAsync(CancellationToken ct)
    {
        var workspace = _workspaceService.CurrentWorkspace;
        if (workspace is null)
        {
            return new List<CerberusTask>();
        }

        var tasks = await _repository.GetByWorkspaceAsync(workspace.Id);
        foreach (var task in tasks)
        {
            await LoadBodyAsync(task, ct);
        }

        return tasks;
    }

    private async Task LoadBodyAsync(CerberusTask task, CancellationToken ct)
    {
        var filePath = TryGetFilePath(task);
        if (filePath is not null && File.Exists(filePath))
        {
            // Markdown file is the source of truth for now, so if the
            // user edited it externally the next load reflects that.
            task.Body = await ReadBodyFromMarkdownAsync(filePath, ct);
        }
    }

    /// <summary>
    /// Locates the markdown file for a task via its task's project, or null if the task
    /// has no repo or that project is no longer in the open workspace.
    /// </summary>
    private string? TryGetFilePath(CerberusTask task)
    {
        if (string.IsNullOrEmpty(task.MarkdownPath) || task.TargetProjectId is not { } projectId)
        {
            return null;
        }

        var workspace = _workspaceService.CurrentWorkspace;
        if (workspace is null)
        {
            return null;
        }

        // Looks only through the projects of the open workspace, so a task from another workspace
        // resolves to null.
        var project = workspace.Projects.FirstOrDefault(p => p.Id == projectId);
        return project is null
            ? null
            : Path.Combine(_paths.TasksFolder(workspace, project), task.MarkdownPath);
    }

    private static async Task<string> ReadBodyFromMarkdownAsync(string path, CancellationToken ct)
    {
        var content = await File.ReadAllTextAsync(path, ct);
        // Splits on newline only. Any CR left on a line is removed by Trim, on the first line and
        // on the body's two ends.
        var lines = content.Split('\n');

        // Skip the first line if it's the task ID comment
        var startLine = 0;
        // Only a first line that starts with the ID comment is dropped. A file edited to lose that
        // line keeps all of its lines as the body.
        if (lines.Length > 0 && lines[0].Trim().StartsWith(TaskIdCommentPrefix))
        {
            startLine = 1;
        }

        return string.Join('\n', lines.Skip(startLine)).Trim();
    }

    private static async Task WriteMarkdownFileAsync(string path, CerberusTask task, CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var sb = new StringBuilder();
        // The task id goes on a line of its own ahead of the body, and the reader strips it back
        // off. A null body writes the ID line alone.
        sb.AppendLine($"{TaskIdCommentPrefix} {task.Id} -->");
        sb.Append(task.Body);

        await File.WriteAllTextAsync(path, sb.ToString(), ct);
    }

    private static string SanitizeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder();

        foreach (var c in title.ToLowerInvariant())
        {
            if (invalid.Contains(c) || c == ' ')
            {
                sb.Append('-');
            }
            else
            {
                sb.Append(c);
            }
        }

        // Clean up multiple dashes
        var result = sb.ToString();
        // Collapses runs of dashes, so "a - b" becomes "a-b" and not "a---b".
        while (result.Contains("--"))
        {
            result = result.Replace("--", "-");
        }

        // Leading and trailing dashes are dropped, so " Fix bug " becomes "fix-bug".
        return result.Trim('-');
    }
}

using Cerberus.Core.Common;
using Cerberus.Core.Persistence;
using Cerberus.Core.Projects;
using Cerberus.Core.Sessions;
using Cerberus.Core.Storage;
using Cerberus.Core.Workspaces.Events;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Workspaces.Services;

internal sealed class WorkspaceService(
    IProjectService projectService,
    IWorkspaceRepository repository,
    ITaskRepository taskRepository,
    ISessionRepository sessionRepository,
    IAgentSessionRepository agentRepository,
    IWorktreeRepository worktreeRepository,
    IStorageVersionGate storageVersionGate,
    IWorkspaceLocks locks,
    IMessageBus messageBus)
    : IWorkspaceService
{
    // In-memory snapshot of the database serves reads; writes are serialised
    // through _writeLock.
    private List<Workspace> _workspaces = [];
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private Guid? _lastOpenedWorkspaceId;
    private Workspace? _currentWorkspace;
    private bool _initialized;

    public Workspace? CurrentWorkspace => _currentWorkspace;
    public bool HasOpenWorkspace => _currentWorkspace != null;

    public WorkspaceProject? GetProject(Guid projectId)
    {
        var workspace = _currentWorkspace
            ?? throw new InvalidOperationException("No workspace is open.");

        return workspace.Projects.FirstOrDefault(p => p.Id == projectId)
            ?? throw new InvalidOperationException(
                $"That repo is not in the {workspace.Name} workspace.");
    }

    public async Task<Workspace> CreateWorkspaceAsync(string name, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        await EnsureInitializedAsync();
        await _writeLock.WaitAsync(ct);
        try
        {
            await RefreshLockedAsync();

            var workspace = new Workspace
            {
                Name = name,
                FolderName = StoragePaths.FolderNameFor(name, _workspaces.Select(w => w.FolderName))
            };

            _workspaces = [.. _workspaces, workspace];
            await repository.UpsertAsync(workspace);
            return workspace;
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<Result<Workspace>> RenameWorkspaceAsync(
        Guid workspaceId, string name, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        await EnsureInitializedAsync();
        var workspace = _workspaces.FirstOrDefault(w => w.Id == workspaceId);
        if (workspace == null)
        {
            return Result<Workspace>.Fail(
                $"Workspace not found: {workspaceId}",
                ErrorKind.PathNotFound);
        }

        var newName = name.Trim();
        // Compared after trimming, so "  Docs " renamed to "Docs" is a no-op with no write and no
        // event.
        if (workspace.Name == newName)
            return Result<Workspace>.Ok(workspace);

        // The lookup above runs outside the lock, so a concurrent delete can still be followed by
        // this upsert.
        await _writeLock.WaitAsync(ct);
        try
        {
            workspace.Name = newName;
            await repository.UpsertAsync(workspace);
        }
        finally
        {
            _writeLock.Release();
        }

        // Published after the lock is released, so handlers that call back into this service do
        // not wait on it.
        await messageBus.PublishAsync(
            new WorkspaceRenamedEvent(workspace.Id, newName));

        return Result<Workspace>.Ok(workspace);
    }

    public async Task<Result<Workspace>> OpenWorkspaceAsync(
        Guid workspaceId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();
        await RefreshAsync(ct);

        var workspace = _workspaces.FirstOrDefault(w => w.Id == workspaceId);
        if (workspace == null)
        {
            return Result<Workspace>.Fail(
                $"Workspace not found: {workspaceId}",
                ErrorKind.PathNotFound);
        }

        // Switching to the one you already have open is a no-op, not an error.
        if (_currentWorkspace?.Id == workspaceId)
            return Result<Workspace>.Ok(workspace);

        // Refuse while agents are running in the one leaving.
        var refusal = await LiveAgentRefusalAsync();
        if (refusal != null)
            return Result<Workspace>.Fail(refusal, ErrorKind.InUse);

        // Claim the target before closing the current one — if another window
        // holds it, this fails cleanly and the current workspace is untouched.
        if (!locks.TryAcquire(workspace.Id))
            return OpenElsewhere<Workspace>(workspace);

        await SetCurrentAsync(workspace);
        return Result<Workspace>.Ok(workspace);
    }

    public async Task<Result<Workspace>> FindOrCreateForFolderAsync(
        string folderPath,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        var resolveResult = await projectService.ResolveRepositoryAsync(folderPath, ct);
        if (resolveResult.IsFailure)
        {
            return Result<Workspace>.Fail(resolveResult.ErrorMessage!, resolveResult.ErrorKind!.Value);
        }

        var repoPath = resolveResult.Value!;

        await _writeLock.WaitAsync(ct);
        try
        {
            await RefreshLockedAsync();

            // Checked against the refreshed list under the lock, so two calls for the same
            // repository return one workspace instead of creating two.
            var existing = FindWorkspaceHolding(repoPath);
            if (existing != null)
                return Result<Workspace>.Ok(existing);

            var name = projectService.DetectRepositoryName(repoPath);
            var workspace = new Workspace
            {
                Name = name,
                FolderName = StoragePaths.FolderNameFor(name, _workspaces.Select(w => w.FolderName))
            };
            // Built on the new workspace's empty project list, so the project gets Order 0 and a
            // folder name with no clashes.
            workspace.Projects = [NewProject(repoPath, workspace)];

            _workspaces = [.. _workspaces, workspace];
            await repository.UpsertAsync(workspace);
            return Result<Workspace>.Ok(workspace);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<Workspace?> RestoreLastWorkspaceAsync(CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        // A stored id whose workspace no longer exists gives null rather than a not-found failure.
        if (_lastOpenedWorkspaceId is not { } lastId
            || _workspaces.All(w => w.Id != lastId))
        {
            return null;
        }

        // null when the open is refused, e.g. another window holds it.
        var result = await OpenWorkspaceAsync(lastId, ct);
        return result.IsSuccess ? result.Value : null;
    }

    public async Task<Result> CloseWorkspaceAsync()
    {
        if (_currentWorkspace == null)
            return Result.Ok();

        var refusal = await LiveAgentRefusalAsync();
        if (refusal != null)
            return Result.Fail(refusal, ErrorKind.InUse);

        var closing = _currentWorkspace;
        // Cleared before the lock is released, so this window never reports a workspace as current
        // that it no longer holds.
        _currentWorkspace = null;
        locks.Release(closing.Id);

        // Nothing open means WorkspaceId must be null, or the shell would keep
        // navigating to pages belonging to the closed workspace.
        await messageBus.PublishAsync(new WorkspaceChangedEvent(null, null));
        return Result.Ok();
    }

    public async Task<Result<WorkspaceProject>> AddProjectAsync(
        string folderPath,
        CancellationToken ct = default)
    {
        var current = _currentWorkspace;
        if (current == null)
        {
            return Result<WorkspaceProject>.Fail(
                "No workspace is currently open.",
                ErrorKind.NoWorkspaceOpen);
        }

        var result = await AddProjectsAsync(current.Id, [folderPath], ct);

        // AddProjectsAsync returns Ok even when the workspace is missing or open elsewhere is not
        // the case: those return Fail, so Value is null here and indexing Results throws rather
        // than mapping the failure.
        var single = result.Value!.Results[0];
        return single.Status switch
        {
            RepoAddStatus.Added => Result<WorkspaceProject>.Ok(single.Repo!),
            RepoAddStatus.PathNotFound => Result<WorkspaceProject>.Fail(single.Message, ErrorKind.PathNotFound),
            RepoAddStatus.NotGitRepository => Result<WorkspaceProject>.Fail(single.Message, ErrorKind.NotGitRepository),
            _ => Result<WorkspaceProject>.Fail(single.Message, ErrorKind.AlreadyExists),
        };
    }

    public async Task<Result<AddReposOutcome>> AddProjectsAsync(
        Guid workspaceId,
        IReadOnlyList<string> folderPaths,
        CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        var results = new List<RepoAddResult>();

        await _writeLock.WaitAsync(ct);
        Workspace workspace;
        try
        {
            await RefreshLockedAsync();

            // Resolved under the write lock, same reasoning as
            // FindOrCreateForFolderAsync: two concurrent calls must not both
            // miss a workspace that holds one of the paths.
            workspace = _workspaces.FirstOrDefault(w => w.Id == workspaceId)!;
            if (workspace == null)
            {
                return Result<AddReposOutcome>.Fail(
                    $"Workspace not found: {workspaceId}",
                    ErrorKind.PathNotFound);
            }

            // Adding here would rewrite a workspace another window has open.
            if (locks.GetOwner(workspaceId) != null)
                return OpenElsewhere<AddReposOutcome>(workspace);

            foreach (var folderPath in folderPaths)
                results.Add(await AddOneAsync(workspace, folderPath, ct));

            // Nothing is written when every path failed or was already present.
            if (results.Any(r => r.Status == RepoAddStatus.Added))
                await repository.UpsertAsync(workspace);
        }
        finally
        {
            _writeLock.Release();
        }

        // The workspace is non-null here; the not-found branch returned from inside the try.
        var outcome = new AddReposOutcome(workspace!, results);

        // Published even when some paths failed — the ones that did add are
        // already on disk, and the UI must hear about the ones that did land.
        if (outcome.AnyAdded)
            await messageBus.PublishAsync(new WorkspaceReposChangedEvent(workspace.Id));

        return Result<AddReposOutcome>.Ok(outcome);
    }

    /// <remarks>
    /// Caller holds <see cref="_writeLock"/>, and <paramref name="workspace"/>'s
    /// projects are refreshed — the "already in this workspace" check has to be
    /// against disk, not a snapshot.
    /// </remarks>
    private async Task<RepoAddResult> AddOneAsync(
        Workspace workspace, string folderPath, CancellationToken ct)
    {
        var resolve = await projectService.ResolveRepositoryAsync(folderPath, ct);
        if (!resolve.IsSuccess)
        {
            // Every resolve failure other than PathNotFound is reported as NotGitRepository.
            var status = resolve.ErrorKind == ErrorKind.PathNotFound
                ? RepoAddStatus.PathNotFound
                : RepoAddStatus.NotGitRepository;
            return new RepoAddResult(folderPath, status, resolve.ErrorMessage, null);
        }

        var repoPath = resolve.Value!;

        // Searches every workspace, so a repository belongs to at most one workspace across the
        // list.
        var holder = FindWorkspaceHolding(repoPath);
        if (holder != null)
        {
            // First cannot fail: FindWorkspaceHolding returned this holder because one of its
            // projects matches the same case-insensitive path.
            var existing = holder.Projects.First(p =>
                string.Equals(p.Path, repoPath, StringComparison.OrdinalIgnoreCase));

            return holder.Id == workspace.Id
                ? new RepoAddResult(folderPath, RepoAddStatus.AlreadyInWorkspace,
                    $"{repoPath} is already in this workspace.", existing)
                : new RepoAddResult(folderPath, RepoAddStatus.InAnotherWorkspace,
                    $"{projectService.DetectRepositoryName(repoPath)} is already in the {holder.Name} workspace.", existing);
        }

        var project = NewProject(repoPath, workspace);
        // Appended to the workspace object itself, so later paths in the same batch see it and a
        // duplicate in the list reports AlreadyInWorkspace.
        workspace.Projects = [.. workspace.Projects, project];

        return new RepoAddResult(
            folderPath, RepoAddStatus.Added, $"Added {project.Name}.", project);
    }

    /// <remarks>
    /// Clearing the stored link is the whole point: the folder stays on disk and
    /// in history, but no workspace references it.
    /// </remarks>
    public async Task<Result> RemoveProjectAsync(Guid projectId, CancellationToken ct = default)
    {
        // Throws InvalidOperationException when nothing is open or the project is not in the open
        // workspace, instead of returning a failed Result.
        var project = GetProject(projectId)!;
        var workspace = _currentWorkspace!;

        // Any task, session or worktree still naming the project blocks removal.
        var usage = await GetProjectUsageAsync(projectId);
        if (usage.InUse)
        {
            return Result.Fail(
                $"Remove {project.Name}'s tasks, sessions and worktrees first.",
                ErrorKind.InUse);
        }

        await _writeLock.WaitAsync(ct);
        try
        {
            // A new list is assigned rather than the old one mutated, matching how the other
            // writers replace Projects.
            workspace.Projects = workspace.Projects.Where(p => p.Id != project.Id).ToList();
            await repository.UpsertAsync(workspace);
        }
        finally
        {
            _writeLock.Release();
        }

        // The folder itself is deliberately left untouched on disk.
        await messageBus.PublishAsync(new WorkspaceReposChangedEvent(workspace.Id));
        return Result.Ok();
    }

    public async Task<RepoUsage> GetProjectUsageAsync(Guid projectId)
    {
        var workspace = _currentWorkspace;
        // With nothing open every count is zero, which reads as not in use.
        if (workspace == null)
            return new RepoUsage(0, 0, 0);

        var tasks = await taskRepository.GetByWorkspaceAsync(workspace.Id);
        var sessions = await sessionRepository.GetByWorkspaceAsync(workspace.Id);
        var worktrees = await worktreeRepository.GetByWorkspaceAsync(workspace.Id);

        return new RepoUsage(
            Tasks: tasks.Count(t => t.TargetProjectId == projectId),
            Sessions: sessions.Count(s => s.Repos.Any(r => r.ProjectId == projectId)),
            Worktrees: worktrees.Count(w => w.ProjectId == projectId));
    }

    public async Task<IReadOnlyList<Workspace>> GetWorkspacesAsync(CancellationToken ct = default)
    {
        await RefreshAsync(ct);
        return _workspaces;
    }

    /// <summary>
    /// Closes the workspace first when it is the one open here, then removes it
    /// from the snapshot and the database.
    /// </summary>
    public async Task DeleteWorkspaceAsync(Guid workspaceId, CancellationToken ct = default)
    {
        await EnsureInitializedAsync();

        var workspace = _workspaces.FirstOrDefault(w => w.Id == workspaceId)
            ?? throw new InvalidOperationException($"Workspace not found: {workspaceId}");

        if (_currentWorkspace?.Id == workspaceId)
        {
            // A refusal from live agents surfaces as an exception, and the workspace is then left
            // in place.
            var close = await CloseWorkspaceAsync();
            if (!close.IsSuccess)
                throw new InvalidOperationException(close.ErrorMessage);
        }

        await _writeLock.WaitAsync(ct);
        try
        {
            // Removed from the snapshot before the database, so a refresh between the two can
            // bring the row back until DeleteAsync runs.
            _workspaces = _workspaces.Where(w => w.Id != workspaceId).ToList();
        }
        finally
        {
            _writeLock.Release();
        }

        // Cleared so RestoreLastWorkspaceAsync does not try to reopen a deleted workspace.
        if (_lastOpenedWorkspaceId == workspaceId)
        {
            _lastOpenedWorkspaceId = null;
            await repository.SetLastOpenedIdAsync(null);
        }

        await repository.DeleteAsync(workspaceId);
    }

    /// <summary>
    /// Swaps the current workspace in the snapshot, stamps it opened, persists
    /// it and the last-opened pointer, and announces the change so the shell
    /// can navigate. Callers invoke this only after a refusal check has passed;
    /// it does not check one.
    /// </summary>
    private async Task SetCurrentAsync(Workspace workspace)
    {
        var previous = _currentWorkspace;
        // Releasing only when the id differs keeps the lock held when the same workspace is set
        // current again.
        if (previous != null && previous.Id != workspace.Id)
            locks.Release(previous.Id);

        _currentWorkspace = workspace;
        // Stamped in UTC before the upsert so the stored row carries the new time.
        workspace.LastOpenedAt = DateTime.UtcNow;
        _lastOpenedWorkspaceId = workspace.Id;

        await repository.UpsertAsync(workspace);
        await repository.SetLastOpenedIdAsync(workspace.Id);

        await messageBus.PublishAsync(new WorkspaceChangedEvent(workspace.Id, workspace.Name));
    }

    /// <summary>
    /// Returns a refusal message while any agent in the open workspace is live,
    /// otherwise null.
    /// </summary>
    private async Task<string?> LiveAgentRefusalAsync()
    {
        var workspace = _currentWorkspace;
        if (workspace == null)
            return null;

        var agents = await agentRepository.GetByWorkspaceAsync(workspace.Id);
        // Only this window's open workspace is checked; agents in other workspaces do not block.
        return agents.Any(a => a.State.IsLive())
            ? $"Stop or pause the running agents in {workspace.Name} first."
            : null;
    }

    /// <summary>
    /// Paths compare case-insensitively, so "C:\Repo" and "c:\repo" are the same repository.
    /// </summary>
    private Workspace? FindWorkspaceHolding(string repoPath) =>
        _workspaces.FirstOrDefault(w => w.Projects.Any(p =>
            string.Equals(p.Path, repoPath, StringComparison.OrdinalIgnoreCase)));

    private WorkspaceProject NewProject(string repoPath, Workspace workspace)
    {
        var name = projectService.DetectRepositoryName(repoPath);
        return new WorkspaceProject
        {
            Path = repoPath,
            Name = name,
            FolderName = StoragePaths.FolderNameFor(name, workspace.Projects.Select(p => p.FolderName)),
            Order = workspace.Projects.Count
        };
    }

    private static Result<T> OpenElsewhere<T>(Workspace workspace) =>
        Result<T>.Fail($"{workspace.Name} is open in another window.", ErrorKind.OpenElsewhere);

    /// <remarks>
    /// Serialised against every mutation: without the lock, a refresh could
    /// re-read the database in the middle of an open or create and adopt a row
    /// that does not yet hold what this process is about to write.
    ///
    /// Rows for workspaces already known are adopted into the existing
    /// <see cref="Workspace"/> objects, so their identity is kept.
    /// </remarks>
    private async Task RefreshAsync(CancellationToken ct)
    {
        await EnsureInitializedAsync();
        await _writeLock.WaitAsync(ct);
        try
        {
            await RefreshLockedAsync();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <remarks>Caller holds <see cref="_writeLock"/>.</remarks>
    private async Task RefreshLockedAsync()
    {
        var saved = await repository.GetAllAsync();

        // An empty read while this window still holds workspaces is not taken
        // as truth; the snapshot is kept as it is.
        if (saved.Count == 0 && _workspaces.Count > 0)
            return;

        var knownById = _workspaces.ToDictionary(w => w.Id);
        var current = _currentWorkspace;
        var merged = new List<Workspace>(saved.Count);

        foreach (var row in saved)
        {
            // A row not yet known is taken as the object to keep from now on, so later refreshes
            // adopt into it.
            if (!knownById.TryGetValue(row.Id, out var known))
            {
                merged.Add(row);
                continue;
            }

            // The open workspace is never overwritten from the database, so edits this window has
            // made to it are not replaced by another process's row.
            if (known.Id != current?.Id)
                Adopt(known, row);

            merged.Add(known);
        }

        // The open workspace stays in the snapshot even when the database no
        // longer lists it.
        if (current != null && merged.All(w => w.Id != current.Id))
            merged.Add(current);

        _workspaces = merged;
    }

    /// <summary>
    /// Field-by-field, so the identity the rest of the process holds is kept
    /// while its data is replaced.
    /// </summary>
    private static void Adopt(Workspace kept, Workspace saved)
    {
        kept.Name = saved.Name;
        kept.FolderName = saved.FolderName;
        // The saved list replaces the kept one, so references to the old project list are no
        // longer the workspace's.
        kept.Projects = saved.Projects;
        kept.LastOpenedAt = saved.LastOpenedAt;
    }

    private async Task EnsureInitializedAsync()
    {
        // Not guarded by a lock, so two first calls at once can both run the initial load.
        if (_initialized) return;

        // Runs before the first read so rows are read in the current storage format.
        await storageVersionGate.EnsureCurrentAsync();

        _workspaces = await repository.GetAllAsync();
        _lastOpenedWorkspaceId = await repository.GetLastOpenedIdAsync();

        await AssignMissingFolderNamesAsync();
        _initialized = true;
    }

    /// <remarks>
    /// Everything created before folders existed has an empty FolderName.
    /// Assigned here, once, so a folder is never renamed out from under data —
    /// the display name can keep changing freely afterwards.
    /// </remarks>
    private async Task AssignMissingFolderNamesAsync()
    {
        // Oldest first, so when two workspaces share a name the older keeps the plain folder name.
        foreach (var workspace in _workspaces.OrderBy(w => w.CreatedAt))
        {
            var changed = false;

            if (string.IsNullOrEmpty(workspace.FolderName))
            {
                workspace.FolderName = StoragePaths.FolderNameFor(
                    workspace.Name, _workspaces.Select(w => w.FolderName));
                changed = true;
            }

            foreach (var project in workspace.Projects.OrderBy(p => p.Order)
                         .Where(p => string.IsNullOrEmpty(p.FolderName)))
            {
                // Checked against folder names already set, including ones assigned earlier in
                // this loop, so two unnamed projects called "api" get distinct folders.
                project.FolderName = StoragePaths.FolderNameFor(
                    project.Name, workspace.Projects.Select(p => p.FolderName));
                changed = true;
            }

            // Only workspaces that gained a folder name are written back.
            if (changed)
                await repository.UpsertAsync(workspace);
        }
    }
}

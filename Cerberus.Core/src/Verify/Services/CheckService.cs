/*
 * Keeps the ordered list of checks for each repository: it reads, adds, edits, reorders and
 * removes them, and reads saved results and suggests new checks. Each change is written through
 * the check repository and then announced as a RepoChecksChangedEvent for the check's workspace
 * and project, so the views reload. Removing a check also stops its terminal in every worktree of
 * that repository and deletes its results. Workspace-wide reads use the currently open workspace
 * and return an empty list when none is open.
 */
using Cerberus.Core.Persistence;
using Cerberus.Core.Terminals;
using Cerberus.Core.Verify.Events;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Verify.Services;

internal sealed class CheckService : ICheckService
{
    private readonly IRepoCheckRepository _checks;
    private readonly ICheckResultRepository _results;
    private readonly IWorkspaceService _workspaces;
    private readonly IWorktreeService _worktrees;
    private readonly ITerminalHost _terminals;
    private readonly IMessageBus _bus;

    public CheckService(
        IRepoCheckRepository checks,
        ICheckResultRepository results,
        IWorkspaceService workspaces,
        IWorktreeService worktrees,
        ITerminalHost terminals,
        IMessageBus bus)
    {
        _checks = checks;
        _results = results;
        _workspaces = workspaces;
        _worktrees = worktrees;
        _terminals = terminals;
        _bus = bus;
    }

    public async Task<IReadOnlyList<RepoCheck>> GetChecksAsync(Guid projectId) =>
        await _checks.GetByProjectAsync(projectId);

    public async Task<IReadOnlyList<RepoCheck>> GetWorkspaceChecksAsync()
    {
        var workspace = _workspaces.CurrentWorkspace;
        return workspace is null ? new List<RepoCheck>() : await _checks.GetByWorkspaceAsync(workspace.Id);
    }

    public Task<RepoCheck?> GetCheckAsync(Guid checkId) => _checks.GetAsync(checkId);

    public async Task<RepoCheck> AddCheckAsync(Guid projectId, string name, string command)
    {
        // The check takes its WorkspaceId from the open workspace, not from the project, so adding
        // with no workspace open throws.
        var workspace = _workspaces.CurrentWorkspace
                        ?? throw new InvalidOperationException("No workspace is open.");

        var existing = await _checks.GetByProjectAsync(projectId);
        // A new check goes after the highest Order. For example, orders 0, 1 and 4 give the new
        // check 5, and an empty repository gives 0.
        var check = new RepoCheck
        {
            WorkspaceId = workspace.Id,
            ProjectId = projectId,
            Name = Required(name, nameof(name)),
            Command = Required(command, nameof(command)),
            Order = existing.Count == 0 ? 0 : existing.Max(c => c.Order) + 1,
        };
        await _checks.UpsertAsync(check);
        await PublishAsync(check);
        return check;
    }

    public async Task UpdateCheckAsync(Guid checkId, string name, string command)
    {
        var check = await _checks.GetAsync(checkId);
        if (check is null)
        {
            // An unknown id is ignored, and no event is published.
            return;
        }

        check.Name = Required(name, nameof(name));
        check.Command = Required(command, nameof(command));
        await _checks.UpsertAsync(check);
        await PublishAsync(check);
    }

    public async Task RemoveCheckAsync(Guid checkId)
    {
        var check = await _checks.GetAsync(checkId);
        if (check is null)
        {
            return;
        }

        await _checks.DeleteAsync(checkId);

        // Worktree ids are not foreign keys, so they do not follow the check with the cascade.
        // Find every worktree of this repo and stop and purge its check while it is still known.
        var worktrees = await _worktrees.ListWorktreesAsync();
        foreach (var tree in worktrees.Where(w => w.ProjectId == check.ProjectId))
        {
            await _terminals.StopAsync(ICheckRunner.KeyFor(tree.Id, checkId));
        }
        await _results.DeleteByCheckAsync(checkId);
        await PublishAsync(check);
    }

    public async Task MoveCheckAsync(Guid checkId, int offset)
    {
        var check = await _checks.GetAsync(checkId);
        if (check is null)
        {
            return;
        }

        var ordered = await _checks.GetByProjectAsync(check.ProjectId);
        var from = ordered.FindIndex(c => c.Id == checkId);
        // The target index is clamped to the list. With four checks, index 1 moved by -3 lands at
        // 0, and index 3 moved by +1 stays at 3, so the method returns without writing anything.
        var to = Math.Clamp(from + offset, 0, ordered.Count - 1);
        if (from == to)
        {
            return;
        }

        var moved = ordered[from];
        ordered.RemoveAt(from);
        ordered.Insert(to, moved);
        // Orders are renumbered 0 to n-1 by position, which also closes any gaps, and only the
        // checks whose Order changed are written. For example, moving C to the front of A, B, C
        // gives C, A, B, and all three are saved.
        for (var i = 0; i < ordered.Count; i++)
        {
            if (ordered[i].Order != i)
            {
                ordered[i].Order = i;
                await _checks.UpsertAsync(ordered[i]);
            }
        }
        await PublishAsync(check);
    }

    public async Task<IReadOnlyList<CheckResult>> GetResultsAsync(Guid worktreeId) =>
        await _results.GetByWorktreeAsync(worktreeId);

    public async Task<IReadOnlyList<CheckResult>> GetWorkspaceResultsAsync()
    {
        var workspace = _workspaces.CurrentWorkspace;
        return workspace is null
            ? new List<CheckResult>()
            : await _results.GetByWorkspaceAsync(workspace.Id);
    }

    public async Task<IReadOnlyList<SuggestedCheck>> SuggestAsync(Guid projectId)
    {
        var repo = _workspaces.GetProject(projectId);
        // Matching is exact and ordinal, so a suggestion is hidden only when its command equals a
        // saved command. Saved commands are trimmed, so a command that differs only by case still
        // shows.
        var saved = (await _checks.GetByProjectAsync(projectId)).Select(c => c.Command).ToHashSet(StringComparer.Ordinal);
        return CheckDiscovery.Discover(repo.Path).Where(s => !saved.Contains(s.Command)).ToList();
    }

    /// <summary>
    /// The event is built from the check object itself, so RemoveCheckAsync can still announce it
    /// after the row is deleted.
    /// </summary>
    private Task PublishAsync(RepoCheck check) =>
        _bus.PublishAsync(new RepoChecksChangedEvent(check.WorkspaceId, check.ProjectId));

    /// <summary>
    /// Null, empty or whitespace-only input throws with the parameter's name. Anything else is
    /// returned trimmed, so " npm test " is stored as "npm test".
    /// </summary>
    private static string Required(string value, string parameter)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("A check needs a name and a command.", parameter);
        }
        return value.Trim();
    }
}

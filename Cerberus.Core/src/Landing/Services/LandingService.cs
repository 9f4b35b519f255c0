using System.Collections.Concurrent;
using Cerberus.Core.Landing.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Workspaces;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Landing.Services;

/// <inheritdoc cref="ILandingService" />
internal sealed class LandingService : ILandingService
{
    private readonly ISessionManager _sessions;
    private readonly ISessionService _agents;
    private readonly ITaskService _tasks;
    private readonly IWorktreeService _worktrees;
    private readonly IWorkspaceService _workspaces;
    private readonly ICheckService _checks;
    private readonly ILandingGit _git;
    private readonly IEnumerable<IGitHost> _hosts;
    private readonly ISettingsProvider _settings;
    private readonly IMessageBus _bus;
    private readonly ILogger<LandingService> _logger;

    /// <summary>
    /// Repos landing right now. A repo can be asked twice - a double-clicked
    /// Land button is the normal way - and the second attempt would run while
    /// the first is still working.
    /// </summary>
    private readonly ConcurrentDictionary<(Guid SessionId, Guid ProjectId), byte> _landing = new();

    public LandingService(
        ISessionManager sessions,
        ISessionService agents,
        ITaskService tasks,
        IWorktreeService worktrees,
        IWorkspaceService workspaces,
        ICheckService checks,
        ILandingGit git,
        IEnumerable<IGitHost> hosts,
        ISettingsProvider settings,
        IMessageBus bus,
        ILogger<LandingService> logger)
    {
        _sessions = sessions;
        _agents = agents;
        _tasks = tasks;
        _worktrees = worktrees;
        _workspaces = workspaces;
        _checks = checks;
        _git = git;
        _hosts = hosts;
        _settings = settings;
        _bus = bus;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<LandingChoice>> GetChoicesAsync(
        Guid sessionId, Guid projectId, CancellationToken ct = default)
    {
        var context = await ContextAsync(sessionId, projectId, ct);
        if (context is null)
        {
            return [];
        }

        var pullRequest = context.Remote is null
            ? new LandingChoice(
                LandingMethod.OpenPullRequest, false, "The repo has no remote to push to.")
            : context.Host is null
                ? new LandingChoice(
                    LandingMethod.OpenPullRequest,
                    false,
                    $"Cerberus cannot open pull requests on {context.Parsed?.Host ?? "this host"} yet. Push, then open one there.")
                : new LandingChoice(LandingMethod.OpenPullRequest, true, null);

        var push = context.Remote is null
            ? new LandingChoice(
                LandingMethod.Push, false, "The repo has no remote to push to.")
            : new LandingChoice(LandingMethod.Push, true, null);

        var merge = new LandingChoice(LandingMethod.MergeLocally, true, null);

        // When no pull request can be opened, pushing is offered first.
        return pullRequest.Available
            ? [pullRequest, push, merge]
            : [push, pullRequest, merge];
    }

    /// <inheritdoc />
    public async Task<LandingPreview?> PreviewAsync(
        Guid sessionId, Guid projectId, LandingMethod method, CancellationToken ct = default)
    {
        var context = await ContextAsync(sessionId, projectId, ct);
        if (context is null)
        {
            return null;
        }

        var mine = await RepoTasksAsync(context, ct);
        var (landed, dropped) = await ClassifyAsync(context, mine, ct);

        return new LandingPreview(
            TargetOf(context, method),
            landed.Select(t => t.Title).ToList(),
            dropped.Select(t => t.Title).ToList());
    }

    /// <inheritdoc />
    public bool IsLanding(Guid sessionId, Guid projectId) =>
        _landing.ContainsKey((sessionId, projectId));

    /// <inheritdoc />
    public async Task<LandingResult> LandAsync(
        Guid sessionId, Guid projectId, LandingMethod method, CancellationToken ct = default)
    {
        var key = (sessionId, projectId);
        // TryAdd is the single atomic gate shared by LandAsync and PushAgainAsync under the same
        // key, so a land and a push-again for one repo can never overlap either. The value is
        // unused; only the key's presence matters.
        if (!_landing.TryAdd(key, 0))
        {
            return LandingResult.Fail("This repo is already landing.");
        }

        try
        {
            // Raised again when the flight ends, so anything showing the repo
            // reads its state after the landing.
            await _bus.PublishAsync(new LandingChangedEvent(sessionId, projectId));
            return await LandOnceAsync(sessionId, projectId, method, ct);
        }
        finally
        {
            // Removed before the event is published so a listener calling IsLanding on that event
            // already sees false.
            _landing.TryRemove(key, out _);
            await _bus.PublishAsync(new LandingChangedEvent(sessionId, projectId));
        }
    }

    /// <summary>
    /// The body of <see cref="LandAsync"/>, separate so the flight can be marked
    /// in one place and unmarked in one finally rather than at each return.
    /// </summary>
    private async Task<LandingResult> LandOnceAsync(
        Guid sessionId,
        Guid projectId,
        LandingMethod method,
        CancellationToken ct)
    {
        // A promoted session is refused before anything else, even when its repo would otherwise
        // be Ready.
        if (_sessions.GetSession(sessionId)?.PromotedAt is not null)
        {
            return LandingResult.Fail("A run promoted to a plan cannot land.");
        }

        var context = await ContextAsync(sessionId, projectId, ct);
        if (context is null)
        {
            return LandingResult.Fail("The repo has no session branch to land.");
        }

        var mine = await RepoTasksAsync(context, ct);
        // Only Ready proceeds. Landed and every not-finished state are both refused, and each gets
        // its own message.
        var state = RepoLanding.StateOf(context.Entry, mine);
        if (state != RepoLandingState.Ready)
        {
            return state == RepoLandingState.Landed
                ? LandingResult.Fail(
                    $"{context.Repo.Name} has already landed in this session. Use Push Again for review fixes.")
                : LandingResult.Fail(
                    $"{context.Repo.Name} can land once every one of its tasks is Completed. Finish or drop the remaining ones first.");
        }

        var (landed, dropped) = await ClassifyAsync(context, mine, ct);
        var footer = _settings.GetSettings<LandingSettings>()?.PullRequestFooter;
        var body = LandingText.Body(landed, dropped, await _checks.GetChecksAsync(context.Repo.Id), footer);
        var totals = await TotalsAsync(context, landed, dropped, ct);
        // Taken once, so LandedAt and the first PushedAt are the same instant for a push or pull
        // request. A merge leaves PushedAt null.
        var landedAt = DateTime.UtcNow;

        string landedTo;
        string? openUrl = null;
        string? message = null;

        if (method == LandingMethod.MergeLocally)
        {
            var merged = await _git.MergeLocallyAsync(
                context.Repo.Path, context.Entry.BaseBranch, context.Entry.BranchName,
                LandingText.MergeMessage(context.Session, body), ct);
            if (!merged.Succeeded)
            {
                return LandingResult.Fail(merged.Error!);
            }

            landedTo = context.Entry.BaseBranch;
        }
        else
        {
            // The deconstruction fails when Remote is null. MergeLocally never reaches this
            // branch, so it needs no remote.
            if (context.Remote is not var (remote, url))
            {
                return LandingResult.Fail("The repo has no remote to push to.");
            }

            var pushed = await _git.PushAsync(
                context.SessionWorktree.Path, remote, context.Entry.BranchName, ct);
            if (!pushed.Succeeded)
            {
                return LandingResult.Fail(pushed.Error!);
            }

            landedTo = $"{remote}/{context.Entry.BranchName}";

            // A pull request is attempted only when a host adapter matched the parsed remote. If
            // OpenPullRequest is asked for without a host, it falls back to a plain push with
            // landedTo left as remote/branch. GetChoicesAsync marks that choice unavailable in
            // this case.
            if (method == LandingMethod.OpenPullRequest
                && context.Host is { } host
                && context.Parsed is { } parsed)
            {
                var request = new PullRequestRequest(
                    parsed,
                    context.Repo.Path,
                    context.Entry.BaseBranch,
                    context.Entry.BranchName,
                    LandingText.Title(context.Session),
                    body);

                // This never throws for a host failure other than cancellation. On failure,
                // Created is false and Url points at the host's new-pull-request form, so the
                // landing still counts as done, because the branch is already pushed.
                var result = await OpenPullRequestAsync(host, request, ct);
                // landedTo becomes the pull request URL, or the form URL when creation failed,
                // replacing remote/branch.
                landedTo = result.Url;
                openUrl = result.Url;

                if (!result.Created)
                {
                    message =
                        $"Pushed {context.Entry.BranchName}; finish the pull request on the page that opened.";
                }
            }
        }

        var landing = new SessionLanding
        {
            Method = method,
            LandedTo = landedTo,
            LandedAt = landedAt,
            PushedAt = method == LandingMethod.MergeLocally ? null : landedAt,
            Totals = totals,
        };

        // Recorded before the cleanup so the receipt survives a clean-up that
        // throws part way through - the work has landed either way.
        await _sessions.RecordLandingAsync(context.Session.Id, context.Repo.Id, landing);

        await CleanUpAsync(context, landed, dropped, landing, ct);

        // Again, for what the clean-up learned.
        await _sessions.RecordLandingAsync(context.Session.Id, context.Repo.Id, landing);

        return new LandingResult(true, null, openUrl, landing, message);
    }

    /// <summary>
    /// Opens the pull request, and on any failure other than cancellation hands
    /// back the link to the host's own form instead.
    /// </summary>
    private async Task<PullRequestResult> OpenPullRequestAsync(
        IGitHost host, PullRequestRequest request, CancellationToken ct)
    {
        try
        {
            return await host.OpenPullRequestAsync(request, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex, "Opening a pull request for {Branch} failed", request.HeadBranch);

            return new PullRequestResult(
                false,
                BrowserGitHost.NewPullRequestUrl(
                    request.Remote, request.BaseBranch, request.HeadBranch));
        }
    }

    /// <inheritdoc />
    public async Task<LandingResult> PushAgainAsync(
        Guid sessionId, Guid projectId, CancellationToken ct = default)
    {
        var key = (sessionId, projectId);
        // Same gate as LandAsync, so a push-again cannot start while the first landing is still
        // running, or twice at once.
        if (!_landing.TryAdd(key, 0))
        {
            return LandingResult.Fail("This repo is already landing.");
        }

        try
        {
            await _bus.PublishAsync(new LandingChangedEvent(sessionId, projectId));

            var context = await ContextAsync(sessionId, projectId, ct);
            // Both conditions must hold: a repo that never landed has no receipt to stamp, and
            // without a remote there is nowhere to push. The state check in LandOnceAsync is
            // skipped here on purpose, because a landed repo is exactly the one this accepts.
            if (context?.Remote is not var (remote, _) || context.Entry.Landing is null)
            {
                return LandingResult.Fail("Only a landed repo with a remote can be pushed again.");
            }

            var pushed = await _git.PushAsync(
                context.SessionWorktree.Path, remote, context.Entry.BranchName, ct);
            if (!pushed.Succeeded)
            {
                return LandingResult.Fail(pushed.Error!);
            }

            // The time of the latest push rather than the moment the work
            // landed - the branch keeps accepting review fixes after that.
            context.Entry.Landing.PushedAt = DateTime.UtcNow;
            await _sessions.RecordLandingAsync(sessionId, projectId, context.Entry.Landing);

            return new LandingResult(true, null, null, context.Entry.Landing, null);
        }
        finally
        {
            _landing.TryRemove(key, out _);
            await _bus.PublishAsync(new LandingChangedEvent(sessionId, projectId));
        }
    }

    /// <summary>
    /// Every task created for this repo in this session.
    /// </summary>
    private async Task<List<CerberusTask>> RepoTasksAsync(
        Context context, CancellationToken ct) =>
        (await _tasks.LoadTasksAsync(ct))
            .Where(task => context.Session.TaskIds.Contains(task.Id)
                && task.TargetProjectId == context.Repo.Id)
            .ToList();

    /// <summary>
    /// Splits the repo's tasks into the ones whose work made it onto the
    /// session branch - and so land - and the ones whose did not. A task lands
    /// when its history holds a landed change and its branch is on the
    /// session branch.
    /// </summary>
    private async Task<(List<CerberusTask> Landed, List<CerberusTask> Dropped)> ClassifyAsync(
        Context context, IReadOnlyList<CerberusTask> mine, CancellationToken ct)
    {
        var history = await _tasks.GetHistoryAsync(
            mine.Select(task => task.Id).ToList(), ct);
        var landedChanges = TaskLanding.LandedChanges(history);

        var landed = new List<CerberusTask>();
        var dropped = new List<CerberusTask>();

        foreach (var task in mine)
        {
            // The order matters. The cheap dictionary lookup and the null branch check run first,
            // so git is only asked about tasks that have a landed change and a branch. A task
            // whose history holds a landed change can still be dropped if its branch was never
            // brought onto the session branch.
            var inWork = landedChanges.ContainsKey(task.Id)
                && task.BranchName is { } branch
                && await _git.IsOnBranchAsync(
                    context.Repo.Path, branch, context.Entry.BranchName, ct);
            (inWork ? landed : dropped).Add(task);
        }

        return (landed, dropped);
    }

    /// <summary>
    /// What the header names as the landing target.
    /// </summary>
    private static string TargetOf(Context context, LandingMethod method) => method switch
    {
        LandingMethod.OpenPullRequest when context.Parsed is not null =>
            $"{context.Remote?.Name}/{context.Entry.BranchName}, "
            + $"with a pull request into {context.Entry.BaseBranch} on "
            + $"{context.Parsed.Host}/{context.Parsed.Owner}/{context.Parsed.Repo}",
        LandingMethod.MergeLocally =>
            $"{context.Entry.BaseBranch} in {context.Repo.Path}",
        _ => $"{context.Remote?.Name}/{context.Entry.BranchName}",
    };

    /// <summary>
    /// Everything the three methods share, or <c>null</c> when there is no
    /// session for the repo to land from.
    /// </summary>
    private async Task<Context?> ContextAsync(
        Guid sessionId, Guid projectId, CancellationToken ct)
    {
        var session = _sessions.GetSession(sessionId);
        var entry = session?.RepoFor(projectId);
        // Any missing piece means there is nothing to land. Callers turn null into an empty choice
        // list, a null preview, or a failure.
        if (entry is null
            || entry.BranchName is null
            || entry.BaseBranch is null
            || entry.WorktreeId is not { } worktreeId)
        {
            return null;
        }

        var sessionWorktree = await _worktrees.GetWorktreeAsync(worktreeId, ct);
        if (sessionWorktree is null)
        {
            return null;
        }

        var repo = _workspaces.GetProject(projectId);
        // The remote is looked up from the base branch, not the session branch, since the session
        // branch may not be tracking anything yet.
        var remote = await _git.FindRemoteAsync(repo.Path, entry.BaseBranch, ct);
        GitRemote? parsed = null;
        // An unparseable URL leaves Parsed and Host null while Remote stays set. Push then still
        // works, but a pull request is not offered.
        if (remote is var (_, remoteUrl) && GitRemote.TryParse(remoteUrl, out var found))
        {
            parsed = found;
        }

        // The first matching host wins, so registration order decides when more than one adapter
        // matches.
        var host = parsed is null ? null : _hosts.FirstOrDefault(h => h.Matches(parsed));

        // Safe to use the null-forgiving operator here, because a null session makes entry null
        // and returns above.
        return new Context(session!, entry, repo, sessionWorktree, remote, parsed, host);
    }

    /// <summary>
    /// Cost and active time for this repo's tasks.
    /// </summary>
    private async Task<SessionTotals> TotalsAsync(
        Context context,
        IReadOnlyList<CerberusTask> landed,
        IReadOnlyList<CerberusTask> dropped,
        CancellationToken ct)
    {
        // This re-reads history even though ClassifyAsync already loaded it. Active time is
        // measured up to now, so the measurement is taken as late as possible before landing.
        var mine = landed.Concat(dropped).ToList();
        var history = await _tasks.GetHistoryAsync(mine.Select(task => task.Id).ToList(), ct);

        return new SessionTotals
        {
            TasksLanded = landed.Count,
            TasksDropped = dropped.Count,
            CostUsd = SessionCost.LiveForTasks(
                _agents.GetSessions().Where(agent => agent.SessionId == context.Session.Id), mine),
            ActiveSeconds = SessionActiveTime.Measure(history, DateTime.UtcNow).TotalSeconds,
        };
    }

    /// <summary>
    /// Removes the worktrees, and the branches once nothing needs them.
    /// </summary>
    private async Task CleanUpAsync(
        Context context,
        IReadOnlyList<CerberusTask> landed,
        IReadOnlyList<CerberusTask> dropped,
        SessionLanding landing,
        CancellationToken ct)
    {
        foreach (var task in landed)
        {
            // A run keeps every worktree and every branch after landing, so
            // changes after review can still be made in them.
            if (context.Session.Kind == SessionKind.Run)
            {
                landing.Kept.Add($"{task.Title}: worktree and branch kept for changes after review");
                continue;
            }

            if (task.WorktreeId is { } worktreeId)
            {
                try
                {
                    // force is false so the branch only goes through git's safe, merged-only
                    // deletion rather than being forced away with the worktree.
                    await _worktrees.DeleteWorktreeAsync(worktreeId, force: false, ct);
                    landing.Cleaned.Add($"{task.Title}: worktree removed");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // Recorded as a sentence the card can show rather than
                    // thrown, because the work has already landed and failing
                    // here would say that it had not.
                    _logger.LogWarning(
                        ex, "Could not remove the worktree of task {TaskId}", task.Id);

                    landing.Kept.Add($"{task.Title}: worktree kept ({ex.Message})");
                }
            }

            // Only a branch git considers safely deletable is removed.
            if (task.BranchName is { } branch)
            {
                try
                {
                    // This runs from the session worktree, where the task branch is merged. A
                    // false result means git refused the deletion, and it is recorded as kept
                    // rather than treated as an error.
                    if (await _git.DeleteMergedBranchAsync(context.SessionWorktree.Path, branch, ct))
                    {
                        landing.Cleaned.Add($"{task.Title}: branch {branch} deleted");
                    }
                    else
                    {
                        landing.Kept.Add(
                            $"{task.Title}: branch {branch} kept (git would not delete it safely)");
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogWarning(
                        ex, "Could not delete the branch of task {TaskId}", task.Id);

                    landing.Kept.Add($"{task.Title}: branch {branch} kept ({ex.Message})");
                }
            }
        }

        // Dropped tasks are never touched, whatever the session kind, because their work exists
        // only on their own branches.
        foreach (var task in dropped)
        {
            landing.Kept.Add(
                $"{task.Title}: worktree and branch kept (its work is not on the session branch)");
        }
    }

    private sealed record Context(
        Session Session,
        SessionRepo Entry,
        WorkspaceProject Repo,
        Worktree SessionWorktree,
        (string Name, string Url)? Remote,
        GitRemote? Parsed,
        IGitHost? Host);
}

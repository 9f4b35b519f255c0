/*
 * Shows and drives the landing of one session's repos. Each parameter set, and each session or
 * landing change event, reruns LoadAsync. It reads the session, its tasks and the workspace's
 * projects, then builds one row per repo with its state, task counts, landing choices and busy
 * flag. It settles a selection, reads that selection's diff and checks, and then writes all of it
 * to the fields the render reads. BuildRenderTree draws a header, a repo list when there is more
 * than one repo, and a detail pane for the selected repo. Land buttons only publish commands on
 * the message bus, and the page learns the outcome through the landing change event that triggers
 * the next load.
 */
using Cerberus.Components.Diffs;
using Cerberus.Components.Runs;
using Cerberus.Components.Sessions;
using Cerberus.Components.Sessions.Commands;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Components.Verify;
using Cerberus.Core.Diffs;
using Cerberus.Core.Landing;
using Cerberus.Core.Landing.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mythetech.Agents.Components.Transcript;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Pages;

/// <summary>
/// The Land shelf: the landing state of every repo in a session — <b>not started</b>,
/// <b>working</b>, <b>ready</b> (every one of its tasks is Completed) or <b>landed</b>.
/// Each ready repo lands under the method the user picks, or every ready repo lands at once.
/// </summary>
[Route("/sessions/{SessionId:guid}/land")]
[Route("/sessions/{SessionId:guid}/land/{ProjectId:guid}")]
public class SessionLand : ComponentConsumer<SessionsChangedEvent, LandingChangedEvent>
{
    /// <summary>
    /// Rows in session.Repos order, replaced whole by each load that is not superseded; empty when
    /// the session is missing.
    /// </summary>
    private IReadOnlyList<RepoLandRow> _rows = [];
    /// <summary>
    /// Checks for the selected repo only, read in the same load as the selection, so Summary shows
    /// them only for that repo.
    /// </summary>
    private IReadOnlyList<RepoCheck> _checks = [];

    /// <summary>
    /// Reassigned at the start of every load, before any await, so the not-found state can appear
    /// as soon as the session is gone.
    /// </summary>
    private Session? _session;

    /// <summary>
    /// The run this page last showed, so a later load that no longer finds it says the run is
    /// gone and leads back to the runs page rather than the sessions page.
    /// </summary>
    private Guid? _runShown;

    /// <summary>The repo shown in the detail pane; <c>null</c> when the session has none.</summary>
    private RepoLandRow? _selected;

    /// <summary>The selected repo's branch against its base, or <c>null</c> if there is none yet.</summary>
    private DiffRequest? _request;

    /// <summary>
    /// Set by the first load that finishes; until then a missing session renders an empty page div
    /// instead of the not-found message.
    /// </summary>
    private bool _loaded;

    /// <summary>Newest-load-wins: a selection's load can lose to the change that superseded it.</summary>
    private int _loads;

    /// <summary>
    /// Used only by Select, which moves to the route carrying the repo's project id; the new
    /// parameter then drives the reload.
    /// </summary>
    [Inject] private NavigationManager Navigation { get; set; } = default!;
    /// <summary>
    /// Supplies the names shown for repos; with no current workspace every row falls back to the
    /// name "repo".
    /// </summary>
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = default!;
    [Inject] private ITaskService TaskService { get; set; } = default!;
    [Inject] private ILinkOpenService Links { get; set; } = default!;
    [Inject] private ICheckService Checks { get; set; } = default!;
    [Inject] private IWorktreeService WorktreeService { get; set; } = default!;
    /// <summary>
    /// Reads landing choices and whether a land is in progress; the land itself is requested
    /// through the message bus, not through this service.
    /// </summary>
    [Inject] private ILandingService Landing { get; set; } = default!;
    [Inject] private ISessionManager SessionManager { get; set; } = default!;

    /// <summary>
    /// Bound by both routes; the not-found branch compares it with _runShown.
    /// </summary>
    [Parameter] public Guid SessionId { get; set; }

    /// <summary>The selected repo, by project id.</summary>
    [Parameter] public Guid? ProjectId { get; set; }

    /// <summary>The loaded session is a run — so the header leads back to the run.</summary>
    private bool IsRun => _session?.Kind == SessionKind.Run;

    /// <summary>
    /// Sequence numbers are fixed per call site so Blazor can diff renders. After a load finds no
    /// session, the not-found state is drawn; with a session, the header plus the optional list and
    /// detail; before any load finishes with no session, only an empty div.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "session-land-page cerberus-page");

        if (_loaded && _session is null)
        {
            // _runShown keeps the id of the last run found, so a run deleted while open is
            // reported as a run; an id never seen as a run falls to the session message.
            if (_runShown == SessionId)
            {
                RenderNotFound(builder, CerberusIcons.Run, "Run not found",
                    "Open another from the Runs page.", "/runs", "Back to Runs");
            }
            else
            {
                RenderNotFound(builder, CerberusIcons.Sessions, "Session not found",
                    "Open it again from the Sessions page.", "/sessions", "Back to Sessions");
            }
        }
        else if (_session is not null)
        {
            RenderHeader(builder, _session);

            // A single repo gets no list: its actions move into the header and the detail pane
            // shows it directly.
            if (_rows.Count > 1)
            {
                RenderRepos(builder);
            }

            // After a load, _selected is null only when the session has no repos, leaving just the
            // header.
            if (_selected is { } selected)
            {
                RenderDetail(builder, selected);
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Static because it needs no component state; the button is a plain link to href, so leaving
    /// the page needs no handler.
    /// </summary>
    private static void RenderNotFound(RenderTreeBuilder builder, string icon, string title, string description, string href, string back)
    {
        builder.OpenComponent<CerberusEmptyState>(10);
        builder.AddComponentParameter(11, "Icon", icon);
        builder.AddComponentParameter(12, "Title", title);
        builder.AddComponentParameter(13, "Description", description);
        builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MtButton>(15);
            content.AddComponentParameter(16, "Variant", Variant.Outlined);
            content.AddComponentParameter(17, "Href", href);
            content.AddComponentParameter(18, "ChildContent", (RenderFragment)(label => label.AddContent(19, back)));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The back target follows the session kind, so a run's land page returns to the run route and
    /// a plain session to the session route.
    /// </summary>
    private void RenderHeader(RenderTreeBuilder builder, Session session)
    {
        builder.OpenComponent<CerberusPageHeader>(20);
        builder.AddComponentParameter(21, "Title", "Land " + session.Name);
        builder.AddComponentParameter(22, "Icon", CerberusIcons.Land);
        builder.AddComponentParameter(23, "BackRoute", IsRun ? RunRoutes.For(session.Id) : SessionRoutes.For(session.Id));
        builder.AddComponentParameter(24, "BackTooltip", IsRun ? "Back to the run" : "Back to the session");
        builder.AddComponentParameter(25, "Actions", (RenderFragment)RenderHeaderActions);
        builder.CloseComponent();
    }

    /// <summary>A single repo lands from the header; several ready ones can land together.</summary>
    private void RenderHeaderActions(RenderTreeBuilder builder)
    {
        // With one repo the header carries that repo's own land and push-again actions, since no
        // list entry is rendered to hold them.
        if (_rows.Count == 1)
        {
            RenderRepoActions(builder, _rows[0]);
            return;
        }

        // Land All appears only with two or more ready repos. It is disabled while any row, ready
        // or not, has a land underway.
        if (_rows.Count(row => row.State == RepoLandingState.Ready) > 1)
        {
            builder.OpenElement(30, "span");
            builder.AddAttribute(31, "class", "land-all");
            builder.OpenComponent<MtButton>(32);
            builder.AddComponentParameter(33, "Variant", Variant.Filled);
            builder.AddComponentParameter(34, "Color", Color.Primary);
            builder.AddComponentParameter(35, "StartIcon", CerberusIcons.Land);
            builder.AddComponentParameter(36, "Size", Size.Small);
            builder.AddComponentParameter(37, "Disabled", _rows.Any(row => row.Busy));
            builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LandAllAsync));
            builder.AddComponentParameter(39, "ChildContent", (RenderFragment)(label => label.AddContent(40, "Land All")));
            builder.CloseComponent();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Both callbacks capture this row, so each list entry, or the header, publishes for its own
    /// project; the method comes from the user's pick.
    /// </summary>
    private void RenderRepoActions(RenderTreeBuilder builder, RepoLandRow row)
    {
        builder.OpenComponent<RepoLandActions>(50);
        builder.AddComponentParameter(51, "Row", row);
        builder.AddComponentParameter(52, "OnLand", EventCallback.Factory.Create<LandingMethod>(this, method => LandAsync(row, method)));
        builder.AddComponentParameter(53, "OnPushAgain", EventCallback.Factory.Create(this, () => PushAgainAsync(row)));
        builder.CloseComponent();
    }

    private void RenderRepos(RenderTreeBuilder builder)
    {
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "land-repos");

        foreach (var row in _rows)
        {
            builder.OpenElement(102, "div");
            // _selected is one of the objects in _rows from the same load, so exactly the selected
            // entry gets the highlight class.
            builder.AddAttribute(103, "class", "land-repo pa-1 rounded " + (row == _selected ? "land-repo-selected" : null));
            // Clicking navigates rather than setting _selected, so the selection lives in the URL
            // and the reload picks it up.
            builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(row)));
            // Keyed by project id so Blazor matches entries across reloads that rebuild every row
            // object.
            builder.SetKey(row.Entry.ProjectId);

            builder.OpenElement(105, "span");
            builder.AddAttribute(106, "class", "text-truncate");
            builder.AddContent(107, row.Name);
            builder.CloseElement();
            builder.AddContent(108, " ");

            builder.OpenElement(109, "span");
            builder.AddAttribute(110, "class", "land-repo-branches mud-text-secondary text-truncate");
            // A landed repo shows where it landed; otherwise a repo with no branch reads as not
            // started, else as its branch into the base.
            if (row.Entry.Landing is { } rowLanding)
            {
                builder.AddContent(111, "Landed to ");
                if (IsUrl(rowLanding.LandedTo))
                {
                    builder.OpenElement(112, "span");
                    // Stops the link click from bubbling to the entry, which would otherwise also
                    // navigate to this repo.
                    builder.AddEventStopPropagationAttribute(113, "onclick", true);
                    builder.OpenComponent<MudLink>(114);
                    builder.AddComponentParameter(115, "Typo", Typo.inherit);
                    // Opened through the link service with the landing target exactly as recorded.
                    builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Links.OpenLinkAsync(rowLanding.LandedTo)));
                    builder.AddComponentParameter(117, "ChildContent", (RenderFragment)(text => text.AddContent(118, rowLanding.LandedTo)));
                    builder.CloseComponent();
                    builder.CloseElement();
                }
                else
                {
                    builder.AddContent(119, rowLanding.LandedTo);
                }
            }
            else
            {
                builder.AddContent(120, row.Entry.BranchName == null
                    ? "Not started"
                    : row.Entry.BranchName + " into " + row.Entry.BaseBranch);
            }
            builder.CloseElement();
            builder.AddContent(121, " ");

            builder.OpenElement(122, "span");
            builder.AddAttribute(123, "class", "mud-text-secondary");
            // Done counts the Completed tasks among the session's tasks that target this project,
            // over all of them, e.g. 2 of 3 tasks.
            builder.AddContent(124, $"{row.Done} of {row.Total} tasks");
            builder.CloseElement();
            builder.AddContent(125, " ");

            builder.OpenElement(126, "span");
            builder.OpenComponent<MtBadge>(127);
            builder.AddComponentParameter(128, "Size", Size.Small);
            builder.AddComponentParameter(129, "Color", ColorFor(row.State));
            builder.AddComponentParameter(130, "Variant", Variant.Outlined);
            builder.AddComponentParameter(131, "ChildContent", (RenderFragment)(label => label.AddContent(132, LabelFor(row.State))));
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddContent(133, " ");

            builder.OpenElement(134, "span");
            builder.AddAttribute(135, "class", "land-repo-actions");
            // Keeps clicks on the action buttons from also selecting the entry.
            builder.AddEventStopPropagationAttribute(136, "onclick", true);
            RenderRepoActions(builder, row);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderDetail(RenderTreeBuilder builder, RepoLandRow selected)
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "land-branches");
        builder.OpenComponent<MudIcon>(202);
        builder.AddComponentParameter(203, "Icon", CerberusIcons.GitBranch);
        builder.AddComponentParameter(204, "Size", Size.Small);
        builder.CloseComponent();
        builder.AddContent(205, " ");
        builder.OpenElement(206, "span");
        builder.AddContent(207, selected.Entry.BranchName);
        builder.CloseElement();
        builder.AddContent(208, " ");
        builder.OpenElement(209, "span");
        builder.AddAttribute(210, "class", "land-muted");
        builder.AddContent(211, "into");
        builder.CloseElement();
        builder.AddContent(212, " ");
        builder.OpenElement(213, "span");
        builder.AddContent(214, selected.Entry.BaseBranch);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MudText>(215);
        builder.AddComponentParameter(216, "Typo", Typo.body2);
        builder.AddComponentParameter(217, "Color", Color.Secondary);
        builder.AddComponentParameter(218, "Class", "land-summary");
        builder.AddComponentParameter(219, "ChildContent", (RenderFragment)(text => text.AddContent(220, Summary(selected))));
        builder.CloseComponent();

        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "land-progress");
        // Busy is sampled from the landing service during the load, so the bar appears or clears
        // only when a later load runs.
        if (selected.Busy)
        {
            builder.OpenComponent<MudProgressLinear>(223);
            builder.AddComponentParameter(224, "Color", Color.Primary);
            builder.AddComponentParameter(225, "Indeterminate", true);
            builder.AddComponentParameter(226, "Size", Size.Small);
            builder.CloseComponent();
        }
        builder.CloseElement();

        // A ready repo whose first way to land is unavailable says why; one that isn't ready yet
        // says what it waits for.
        if (selected.State == RepoLandingState.Ready && selected.Choices.Count > 0 && !selected.Choices[0].Available)
        {
            builder.OpenComponent<MudAlert>(227);
            builder.AddComponentParameter(228, "Severity", Severity.Info);
            builder.AddComponentParameter(229, "Dense", true);
            builder.AddComponentParameter(230, "Class", "mt-2");
            builder.AddComponentParameter(231, "ChildContent", (RenderFragment)(text => text.AddContent(232, selected.Choices[0].Reason)));
            builder.CloseComponent();
        }
        else if (selected.State is RepoLandingState.NotStarted or RepoLandingState.Working)
        {
            builder.OpenComponent<MudAlert>(233);
            builder.AddComponentParameter(234, "Severity", Severity.Info);
            builder.AddComponentParameter(235, "Dense", true);
            builder.AddComponentParameter(236, "Class", "mt-2");
            builder.AddComponentParameter(237, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(238, selected.Name);
                text.AddContent(239, " lands once every one of its tasks is Completed. Finish or drop the remaining ones first.");
            }));
            builder.CloseComponent();
        }

        // Landing is set on the repo's own entry once it has landed; the result shows when and
        // where, then the lines recorded as cleaned up and kept.
        if (selected.Entry.Landing is { } landing)
        {
            builder.OpenElement(240, "div");
            builder.AddAttribute(241, "class", "land-result mt-2");

            builder.OpenComponent<MudAlert>(242);
            builder.AddComponentParameter(243, "Severity", Severity.Success);
            builder.AddComponentParameter(244, "Dense", true);
            builder.AddComponentParameter(245, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(246, "Landed ");
                // The stored time is shown in local time with the culture's general short date and
                // time pattern.
                content.AddContent(247, landing.LandedAt.ToLocalTime().ToString("g"));
                content.AddContent(248, " to ");
                if (IsUrl(landing.LandedTo))
                {
                    content.OpenComponent<MudLink>(249);
                    content.AddComponentParameter(250, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Links.OpenLinkAsync(landing.LandedTo)));
                    content.AddComponentParameter(251, "ChildContent", (RenderFragment)(text => text.AddContent(252, landing.LandedTo)));
                    content.CloseComponent();
                    // Returning here skips the plain span, so a URL target renders only as a link.
                    return;
                }

                content.OpenElement(253, "span");
                content.AddContent(254, landing.LandedTo);
                content.CloseElement();
            }));
            builder.CloseComponent();

            // Cleaned lines render muted and kept lines in the normal color, each in the order the
            // landing recorded them.
            foreach (var line in landing.Cleaned)
            {
                builder.OpenComponent<MudText>(255);
                builder.AddComponentParameter(256, "Typo", Typo.body2);
                builder.AddComponentParameter(257, "Class", "mud-text-secondary");
                builder.AddComponentParameter(258, "ChildContent", (RenderFragment)(text => text.AddContent(259, line)));
                builder.CloseComponent();
            }

            foreach (var line in landing.Kept)
            {
                builder.OpenComponent<MudText>(260);
                builder.AddComponentParameter(261, "Typo", Typo.body2);
                builder.AddComponentParameter(262, "ChildContent", (RenderFragment)(text => text.AddContent(263, line)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // No diff when the selection lacks a worktree id or base branch, or when its worktree can
        // no longer be found.
        if (_request is not null)
        {
            builder.OpenComponent<DiffViewer>(264);
            builder.AddComponentParameter(265, "Request", _request);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs when the route's parameters are set; Blazor renders once at the first await and again
    /// when this completes, so no StateHasChanged is needed here.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Each load takes the next number; only the load still holding the latest number after its
        // last await writes its results.
        var load = ++_loads;

        // The selected repo, and the page on a projectless route, survive a reload of the same
        // session's data; switching sessions starts the chooser over.
        var shownBefore = _session?.Id == SessionId ? _selected?.Entry.ProjectId : null;

        // shownBefore must be read before this line replaces the session it compares against.
        // Example: on the projectless route ProjectId is null, no row matches it, and the repo
        // shown before the reload stays selected.
        _session = SessionManager.GetSession(SessionId);
        if (_session?.Kind == SessionKind.Run)
        {
            // Never cleared when the session disappears, which is what lets the next render name
            // the run as gone.
            _runShown = _session.Id;
        }

        var session = _session;
        if (session is null)
        {
            // With no session there is nothing to await, so the fields are cleared and marked
            // loaded immediately.
            _rows = [];
            _selected = null;
            _request = null;
            _loaded = true;
            return;
        }

        // All tasks are loaded and narrowed to the session's TaskIds, so tasks of other sessions
        // never affect counts or state.
        var allTasks = await TaskService.LoadTasksAsync();
        var tasks = allTasks.Where(task => session.TaskIds.Contains(task.Id)).ToList();
        // No current workspace leaves the project list empty, which only changes the names shown.
        var repos = WorkspaceService.CurrentWorkspace?.Projects ?? [];

        // Each repo's landing state. A repo's own record says whether a land is underway or has landed;
        // its landing choices are read only once it is ready.
        List<RepoLandRow> rows = [];
        // Rows follow session.Repos order, so with nothing asked for and nothing shown before, the
        // first ready repo in that order is selected, else the first repo.
        foreach (var entry in session.Repos)
        {
            // The repo's own tasks feed the counts, while StateOf receives the entry with every
            // session task.
            List<CerberusTask> repoTasks = [.. tasks.Where(task => task.TargetProjectId == entry.ProjectId)];
            var state = RepoLanding.StateOf(entry, tasks);
            // Awaited one repo at a time; repos that are not ready get an empty choice list
            // without a call.
            var choices = state == RepoLandingState.Ready
                ? await Landing.GetChoicesAsync(session.Id, entry.ProjectId)
                : [];

            // Busy is sampled once here from the landing service; the name falls back to "repo"
            // when the workspace lacks the project.
            rows.Add(new RepoLandRow(
                entry,
                repos.FirstOrDefault(repo => repo.Id == entry.ProjectId)?.Name ?? "repo",
                state,
                repoTasks.Count(task => task.Status == Core.Tasks.TaskStatus.Completed),
                repoTasks.Count,
                choices,
                Landing.IsLanding(session.Id, entry.ProjectId)));
        }

        // The repo the page was asked for, else the one it is already on, else the first ready one;
        // a page with no repo at all shows the empty state.
        RepoLandRow? selected =
            rows.FirstOrDefault(row => row.Entry.ProjectId == ProjectId) ??
            rows.FirstOrDefault(row => row.Entry.ProjectId == shownBefore) ??
            rows.FirstOrDefault(row => row.State == RepoLandingState.Ready) ??
            rows.FirstOrDefault();

        // The diff belongs to the selection, so it is not read until the selection is settled.
        DiffRequest? request = null;
        // Needs both a worktree id and a base branch on the selected entry, then a worktree the
        // service still finds.
        if (selected?.Entry.WorktreeId is { } worktreeId && selected.Entry.BaseBranch is { } baseBranch)
        {
            var worktree = await WorktreeService.GetWorktreeAsync(worktreeId);
            if (worktree is not null)
            {
                request = new DiffRequest(worktree.Path, baseBranch);
            }
        }

        // Read only after the selection is settled; a session with no repos skips the call.
        IReadOnlyList<RepoCheck> checks = selected is null
            ? []
            : await Checks.GetChecksAsync(selected.Entry.ProjectId);

        // A later selection's load won while this one was still gathering — its shelf must not show.
        if (load != _loads)
        {
            // This load's rows, diff and checks are dropped, so the fields keep what the newer
            // load writes.
            return;
        }

        // These four fields are written together after the last await, so a render never pairs
        // rows from one load with checks from another.
        _rows = rows;
        _selected = selected;
        _request = request;
        _checks = checks;
        _loaded = true;
    }

    /// <summary>
    /// The detail pane's one-line answer: the repo's landing totals once it has landed, its
    /// task count and checks before then.
    /// </summary>
    private string Summary(RepoLandRow row)
    {
        // Example: totals of 4 landed and 1 dropped read as "4 landed, 1 not included", then the
        // cost and active time formatted by the shared helpers.
        if (row.Entry.Landing?.Totals is { } totals)
        {
            return
                $"{totals.TasksLanded} landed, {totals.TasksDropped} not included · " +
                $"{AgentEntryView.FormatCost(totals.CostUsd)} · " +
                $"{SessionDuration.Format(TimeSpan.FromSeconds(totals.ActiveSeconds))} active";
        }

        // Example: one task with checks named build and test gives "1 task · checks: build, test";
        // with no checks, "1 task · no checks".
        var checks = _checks.Count == 0 ? "no checks" : "checks: " + string.Join(", ", _checks.Select(c => c.Name));
        return $"{row.Total} {(row.Total == 1 ? "task" : "tasks")} · {checks}";
    }

    private void Select(RepoLandRow row)
    {
        // Navigation changes ProjectId, and OnParametersSetAsync then reloads with that repo
        // selected first.
        Navigation.NavigateTo(SessionRoutes.Land(SessionId, row.Entry.ProjectId));
    }

    /// <summary>
    /// Landing is requested, not performed here; the outcome returns as a landing change event for
    /// this session.
    /// </summary>
    private Task LandAsync(RepoLandRow row, LandingMethod method)
        => MessageBus.PublishAsync(new LandSession(SessionId, row.Entry.ProjectId, method));

    private Task PushAgainAsync(RepoLandRow row)
        => MessageBus.PublishAsync(new PushSessionAgain(SessionId, row.Entry.ProjectId));

    /// <summary>
    /// One command covers the whole session; which repos land is left to its handler.
    /// </summary>
    private Task LandAllAsync() => MessageBus.PublishAsync(new LandSessionRepos(SessionId));

    /// <summary>
    /// Only absolute http or https values count. A bare branch name fails to parse as absolute, and
    /// a file-scheme value fails the scheme test, so both render as plain text.
    /// </summary>
    private static bool IsUrl(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>
    /// Any state not matched, NotStarted included, reads as Not started.
    /// </summary>
    private static string LabelFor(RepoLandingState state) => state switch
    {
        RepoLandingState.Landed => "Landed",
        RepoLandingState.Ready => "Ready to land",
        RepoLandingState.Working => "Working",
        _ => "Not started"
    };

    /// <summary>
    /// Working and NotStarted share the default color, so only Ready and Landed stand out.
    /// </summary>
    private static Color ColorFor(RepoLandingState state) => state switch
    {
        RepoLandingState.Ready => Color.Info,
        RepoLandingState.Landed => Color.Success,
        _ => Color.Default
    };

    /// <summary>
    /// Any session change reloads, whatever session it concerns. InvokeAsync moves the work onto
    /// the renderer's context, and StateHasChanged is needed because a bus message is not a UI
    /// event.
    /// </summary>
    protected override Task Consume(SessionsChangedEvent message, CancellationToken ct) =>
        InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });

    /// <summary>
    /// Landing changes for other sessions complete at once without a reload.
    /// </summary>
    protected override Task Consume(LandingChangedEvent message, CancellationToken ct) =>
        message.SessionId == SessionId
            ? InvokeAsync(async () =>
            {
                await LoadAsync();
                StateHasChanged();
            })
            : Task.CompletedTask;
}

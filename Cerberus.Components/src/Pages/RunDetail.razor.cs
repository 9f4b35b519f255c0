using Cerberus.Components.Agents;
using Cerberus.Components.Diffs;
using Cerberus.Components.Runs;
using Cerberus.Components.Sessions;
using Cerberus.Components.Sessions.Commands;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Components.Verify;
using Cerberus.Core.Diffs;
using Cerberus.Core.Runs;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Agents.Components.Transcript;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;
using RunState = Cerberus.Core.Runs.RunState;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Components.Pages;

/// <summary>The detail page of one run: its actions and facts, and the conversation,
/// changes, and checks of its work in tabs.</summary>
[Route("/runs/{RunId:guid}")]
public class RunDetail : ComponentBase, IDisposable
{
    /// <summary>Sent by Do It Anyway to reopen a run past its planning findings.</summary>
    private const string DoItAnywayMessage = "Go ahead with the instruction as it is.";

    /// <summary>The runs page, where the header and the not-found state lead back to.</summary>
    private const string RunsRoute = "/runs";

    /// <summary>The id of the run, looked up live in the <see cref="RunsState"/> store.</summary>
    /// <remarks>
    /// Keyed off the store's own list rather than loaded separately, so the page follows
    /// the same updates the runs page does - a task settling, a worktree landing, a
    /// conversation forking off another - without a refresh.
    /// </remarks>
    [Parameter] public Guid RunId { get; set; }

    [Inject] private RunsState State { get; set; } = null!;

    [Inject] private IWorktreeService WorktreeService { get; set; } = null!;

    [Inject] private IMessageBus MessageBus { get; set; } = null!;

    /// <summary>The tab shown in the body below the tab bar.</summary>
    private RunTab _tab;

    /// <summary>The worktree the task or review agent works in, once it exists.</summary>
    private Worktree? _taskWorktree;

    /// <summary>The worktree the session conversation works in, when it has one.</summary>
    private Worktree? _sessionWorktree;

    /// <summary>The worktree id the task worktree was loaded for, so the lookup runs once
    /// per change rather than every render.</summary>
    private Guid? _taskWorktreeId;

    /// <summary>The worktree id the session worktree was loaded for, for the same reason
    /// as <see cref="_taskWorktreeId"/>.</summary>
    private Guid? _sessionWorktreeId;

    /// <summary>
    /// True once the page is disposed, checked after the awaits in
    /// <see cref="OnAfterRenderAsync"/> so a worktree that finishes loading late cannot
    /// change state on a page the user has already left.
    /// </summary>
    private bool _disposed;

    /// <summary>The run being shown, or null when the id is unknown or the load has not
    /// finished.</summary>
    private RunSummary? Summary => State.Runs.FirstOrDefault(run => run.Run.Id == RunId);

    /// <summary>
    /// The run's entry for the repo its task targets.
    /// </summary>
    /// <returns>
    /// The entry, or null when the run is not known.
    /// </returns>
    private SessionRepo? RepoEntry => Summary is { } summary
        ? summary.Run.RepoFor(summary.Task?.TargetProjectId)
        : null;

    /// <summary>What the diff viewer is asked to show, whichever worktree it belongs to.</summary>
    /// <returns>
    /// Null when there is nothing meaningful to show: the run has no task or repo entry,
    /// or its worktree is not there yet.
    /// </returns>
    /// <remarks>
    /// Two different questions, turned into one git range by the viewer: a task's changes
    /// are measured against the session's branch, and the final diff against the repo's
    /// base branch. The worktree is the one working directory they were made in.
    /// </remarks>
    private DiffRequest? Request
    {
        get
        {
            // Summary scans the store's list on each access, so it is read once here and the
            // checks below all see the same run.
            var summary = Summary;
            var task = summary?.Task;
            var entry = RepoEntry;
            // With no task or no repo entry there is nothing to diff against, whatever worktrees
            // are loaded.
            if (summary is null || task is null || entry is null) return null;

            // A completed task's work is merged into the session branch (a skipped one leaves no
            // task worktree of its own), so the viewer falls back to the session worktree and
            // measures the final diff against the base branch.
            if (task.Status != TaskStatus.Completed)
            {
                // A task whose worktree or branch name is not known yet shows the empty state
                // rather than a partial diff.
                if (_taskWorktree is not { } worktree || entry.BranchName is not { } branch) return null;
                return new DiffRequest(worktree.Path, branch);
            }

            if (_sessionWorktree is not { } sessionWorktree || entry.BaseBranch is not { } baseBranch) return null;
            return new DiffRequest(sessionWorktree.Path, baseBranch);
        }
    }

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "run-detail-page cerberus-page");
        // Until the store has loaded, an unknown id cannot yet be told apart from a missing run,
        // so a progress bar shows instead of the not-found state.
        if (!State.HasLoaded)
        {
            builder.OpenComponent<MudProgressLinear>(2);
            builder.AddComponentParameter(3, "Color", Color.Primary);
            builder.AddComponentParameter(4, "Indeterminate", true);
            builder.AddComponentParameter(5, "Size", Size.Small);
            builder.CloseComponent();
        }
        else if (Summary is not { } summary)
        {
            // Reached only after loading, when no run in the store carries this id.
            RenderNotFound(builder, 6);
        }
        else
        {
            RenderHeader(builder, 7, summary);
            RenderFacts(builder, 8, summary);
            RenderFindings(builder, 9, summary);
            RenderTabs(builder, 10);
            RenderBody(builder, 11, summary);
        }
        builder.CloseElement();
    }

    /// <summary>The empty state shown when the run id matches no run, with a way back.</summary>
    private static void RenderNotFound(RenderTreeBuilder builder, int sequence)
    {
        // Each region starts a new sequence scope, so the numbers inside may restart at 0 without
        // clashing with the caller's numbers.
        builder.OpenRegion(sequence);
        builder.OpenComponent<CerberusEmptyState>(0);
        builder.AddComponentParameter(1, "Icon", CerberusIcons.Run);
        builder.AddComponentParameter(2, "Title", "Run not found");
        builder.AddComponentParameter(3, "Description", "Open it again from the Runs page.");
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MtButton>(0);
            content.AddComponentParameter(1, "Variant", Variant.Outlined);
            content.AddComponentParameter(2, "Href", RunsRoute);
            content.AddComponentParameter(3, "ChildContent", TextFragment("Back to Runs"));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>The page header: the run's name and status icon, and its actions.</summary>
    private void RenderHeader(RenderTreeBuilder builder, int sequence, RunSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<CerberusPageHeader>(0);
        builder.AddComponentParameter(1, "Title", summary.Run.Name);
        builder.AddComponentParameter(2, "Icon", RunStatusText.Icon(summary.Status));
        builder.AddComponentParameter(3, "BackRoute", RunsRoute);
        builder.AddComponentParameter(4, "BackTooltip", "Back to runs");
        builder.AddComponentParameter(5, "Actions", (RenderFragment)(actions => RenderActions(actions, summary)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>The buttons the run's status allows, with Delete always last.</summary>
    private void RenderActions(RenderTreeBuilder builder, RunSummary summary)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "run-detail-actions");

        // The editor button follows the task worktree only, and appears once that lookup has
        // finished.
        if (_taskWorktree is { } worktree)
        {
            builder.OpenComponent<OpenInEditorButton>(2);
            builder.AddComponentParameter(3, "Folder", worktree.Path);
            builder.CloseComponent();
        }

        if (summary.Status == RunStatus.ReadyToReview)
        {
            builder.OpenComponent<MtButton>(4);
            builder.AddComponentParameter(5, "StartIcon", CerberusIcons.Land);
            builder.AddComponentParameter(6, "Href", SessionRoutes.Land(summary.Run.Id, null));
            builder.AddComponentParameter(7, "Size", Size.Small);
            builder.AddComponentParameter(8, "ChildContent", TextFragment("Land"));
            builder.CloseComponent();
        }

        // Push Again needs the task's target project id, so a failed push with no task or no
        // target shows no button.
        if (summary.Status == RunStatus.ChangesNotPushed && summary.Task?.TargetProjectId is { } pushProjectId)
        {
            RenderActionButton(builder, 9, "Push Again", CerberusIcons.Push,
                () => MessageBus.PublishAsync(new PushSessionAgain(summary.Run.Id, pushProjectId)));
        }

        // Promotion depends on both the status and the landing state, not on the status alone.
        if (RunState.CanPromote(summary.Status, summary.Landing))
        {
            RenderActionButton(builder, 10, "Promote to Plan", CerberusIcons.Plan,
                () => MessageBus.PublishAsync(new PromoteRun(summary.Run.Id)), Variant.Outlined);
        }

        // Resume and Pause never appear together; a paused run is not also checked for pausing.
        if (summary.Status == RunStatus.Paused)
        {
            RenderActionButton(builder, 11, "Resume", CerberusIcons.Running,
                () => MessageBus.PublishAsync(new StartSession(summary.Run.Id)));
        }
        else if (RunState.CanPause(summary.Run, summary.Task))
        {
            RenderActionButton(builder, 12, "Pause", CerberusIcons.Idle,
                () => MessageBus.PublishAsync(new PauseSession(summary.Run.Id)), Variant.Outlined, Color.Warning);
        }

        // Delete is rendered whatever the status, so every run can be removed from this page.
        RenderActionButton(builder, 13, "Delete", CerberusIcons.Delete,
            () => MessageBus.PublishAsync(new DeleteSession(summary.Run.Id)), Variant.Outlined, Color.Error);

        builder.CloseElement();
    }

    /// <summary>One small header button that publishes a command when clicked.</summary>
    private void RenderActionButton(RenderTreeBuilder builder, int sequence, string label, string icon,
        Func<Task> onClick, Variant? variant = null, Color? color = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MtButton>(0);
        // A null variant or color leaves the parameter unset, so the button's own default applies.
        if (variant is { } buttonVariant) builder.AddComponentParameter(1, "Variant", buttonVariant);
        if (color is { } buttonColor) builder.AddComponentParameter(2, "Color", buttonColor);
        builder.AddComponentParameter(3, "StartIcon", icon);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "ChildContent", TextFragment(label));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>The facts line: status badge, repo, branch, and cost.</summary>
    private void RenderFacts(RenderTreeBuilder builder, int sequence, RunSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "run-detail-facts");

        builder.OpenComponent<MtBadge>(2);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "Color", RunStatusText.Color(summary.Status));
        builder.AddComponentParameter(5, "Variant", Variant.Outlined);
        builder.AddComponentParameter(6, "ChildContent", TextFragment(RunStatusText.Label(summary.Status)));
        builder.CloseComponent();

        builder.OpenElement(7, "span");
        // A run whose repo is gone still shows a label here rather than an empty span.
        builder.AddContent(8, summary.Repo?.Name ?? "Removed repo");
        builder.CloseElement();

        // A null or empty branch name drops the whole branch span, icon included.
        if (RepoEntry?.BranchName is { Length: > 0 } branch)
        {
            builder.OpenElement(9, "span");
            builder.AddAttribute(10, "class", "run-detail-branch");
            builder.OpenComponent<MudIcon>(11);
            builder.AddComponentParameter(12, "Icon", CerberusIcons.GitBranch);
            builder.AddComponentParameter(13, "Size", Size.Small);
            builder.CloseComponent();
            builder.AddContent(14, " ");
            builder.AddContent(15, branch);
            builder.CloseElement();
        }

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "mud-text-secondary");
        // Cost formatting is shared with the agent view, so both show the same amount in the same
        // form.
        builder.AddContent(18, AgentEntryView.FormatCost(summary.CostUsd));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>The planning findings of a blocked run, with Do It Anyway while the run
    /// may still be reopened.</summary>
    private void RenderFindings(RenderTreeBuilder builder, int sequence, RunSummary summary)
    {
        // Findings only matter while the run needs planning; any other status renders nothing here.
        if (summary.Status != RunStatus.NeedsPlanning) return;
        // A blocked run with null, empty or whitespace-only findings renders no alert at all.
        if (summary.Task?.PlanningFindings is not { } findings || string.IsNullOrWhiteSpace(findings)) return;

        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "run-detail-findings");
        builder.OpenComponent<MudAlert>(2);
        builder.AddComponentParameter(3, "Severity", Severity.Warning);
        builder.AddComponentParameter(4, "Dense", true);
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(0, "div");
            content.AddContent(1, findings);
            content.CloseElement();

            // Returning here keeps the findings text on screen and leaves out only the reopen
            // button.
            if (!RunState.CanReopen(summary.Status, summary.Landing, summary.Agent)) return;

            content.OpenComponent<MtButton>(2);
            content.AddComponentParameter(3, "Variant", Variant.Outlined);
            content.AddComponentParameter(4, "Size", Size.Small);
            content.AddComponentParameter(5, "Class", "mt-2");
            content.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => MessageBus.PublishAsync(new ReopenRun(summary.Run.Id, DoItAnywayMessage))));
            content.AddComponentParameter(7, "ChildContent", TextFragment("Do It Anyway"));
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>The tab bar above the body.</summary>
    private void RenderTabs(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "run-detail-tabs");
        RenderTabButton(builder, 2, RunTab.Conversation, CerberusIcons.Agent, "Conversation");
        RenderTabButton(builder, 3, RunTab.Changes, CerberusIcons.Diff, "Changes");
        RenderTabButton(builder, 4, RunTab.Checks, CerberusIcons.Checks, "Checks");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>One tab button, filled while its tab is shown.</summary>
    private void RenderTabButton(RenderTreeBuilder builder, int sequence, RunTab tab, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MtButton>(0);
        builder.AddComponentParameter(1, "Variant", _tab == tab ? Variant.Filled : Variant.Text);
        builder.AddComponentParameter(2, "Size", Size.Small);
        builder.AddComponentParameter(3, "StartIcon", icon);
        // The callback is created with this page as its receiver, so Blazor re-renders the page
        // after the click and the new tab shows without an explicit StateHasChanged.
        builder.AddComponentParameter(4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _tab = tab));
        builder.AddComponentParameter(5, "ChildContent", TextFragment(label));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>The body of the selected tab, or an empty state when it has nothing yet.</summary>
    private void RenderBody(RenderTreeBuilder builder, int sequence, RunSummary summary)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "run-detail-body");
        switch (_tab)
        {
            // Each guarded case must come before its unguarded fallback for the same tab, or the
            // fallback would always match first.
            case RunTab.Conversation when summary.Agent is { } agent:
                builder.OpenComponent<AgentView>(2);
                builder.AddComponentParameter(3, "AgentId", agent.Id);
                // The callback may be empty when the run can no longer be reopened, and the agent
                // view receives it either way.
                builder.AddComponentParameter(4, "FinishedAgentMessage", FinishedAgentMessage(summary));
                builder.CloseComponent();
                break;
            case RunTab.Conversation:
                RenderEmptyState(builder, 5, CerberusIcons.Agent, "No agent yet",
                    "The conversation appears once the agent starts.");
                break;
            case RunTab.Changes when Request is { } request:
                builder.OpenComponent<DiffViewer>(6);
                builder.AddComponentParameter(7, "Request", request);
                builder.CloseComponent();
                break;
            case RunTab.Changes:
                RenderEmptyState(builder, 8, CerberusIcons.Diff, "No changes yet",
                    "There is nothing to compare until the run has a worktree.");
                break;
            // Checks use only the task worktree, even for a skipped task whose changes come from
            // the session worktree.
            case RunTab.Checks when _taskWorktree is { } worktree:
                builder.OpenComponent<CheckList>(9);
                builder.AddComponentParameter(10, "Worktree", worktree);
                builder.CloseComponent();
                break;
            // Default also catches Checks when there is no task worktree yet, which is why its
            // text speaks of checks.
            default:
                RenderEmptyState(builder, 11, CerberusIcons.Checks, "No worktree yet",
                    "Checks run in the run's worktree once it exists.");
                break;
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>An empty state with an icon, a title, and a description.</summary>
    private static void RenderEmptyState(RenderTreeBuilder builder, int sequence, string icon, string title,
        string description)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<CerberusEmptyState>(0);
        builder.AddComponentParameter(1, "Icon", icon);
        builder.AddComponentParameter(2, "Title", title);
        builder.AddComponentParameter(3, "Description", description);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>A fragment that renders the given text.</summary>
    private static RenderFragment TextFragment(string text) => builder => builder.AddContent(0, text);

    /// <inheritdoc />
    protected override async Task OnInitializedAsync()
    {
        // The handler is attached before the load, so the change the load itself raises still
        // reaches this page.
        State.StateChanged += OnStateChanged;
        await State.LoadAsync();
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Reload only when the worktrees themselves change, not on every render: the
        // render this triggers calls StateHasChanged, which is the natural next render.
        var taskWorktreeId = Summary?.Task?.WorktreeId;
        var sessionWorktreeId = RepoEntry?.WorktreeId;
        // On the first render with no task or repo entry yet, both ids are null and equal the null
        // fields, so nothing is looked up until an id appears.
        if (taskWorktreeId == _taskWorktreeId && sessionWorktreeId == _sessionWorktreeId) return;

        // The ids are stored before the awaits, so a render that lands mid-lookup passes the
        // equality check above and does not start a second lookup for the same ids.
        _taskWorktreeId = taskWorktreeId;
        _sessionWorktreeId = sessionWorktreeId;

        // Await both lookups before assigning either, so the worktrees only change
        // together: assigning them one at a time rendered the task worktree's diff once
        // on its own, misleadingly, and again with the session's.
        var taskWorktree = taskWorktreeId is { } id
            ? await WorktreeService.GetWorktreeAsync(id)
            : null;
        // The two lookups run one after the other; neither result is assigned until both have
        // returned.
        var sessionWorktree = sessionWorktreeId is { } sessionRecordId
            ? await WorktreeService.GetWorktreeAsync(sessionRecordId)
            : null;

        // The lookup can complete after the user has left the page, or after the ids
        // changed again; either way its result no longer belongs on screen.
        if (_disposed) return;
        // A later call may have overwritten the fields while this one awaited; the captured ids
        // then no longer match, and only the newest call's lookups are kept.
        if (taskWorktreeId != _taskWorktreeId || sessionWorktreeId != _sessionWorktreeId) return;

        // Both worktrees are assigned in one step, so no render sees one new and the other old.
        _taskWorktree = taskWorktree;
        _sessionWorktree = sessionWorktree;
        // This render runs OnAfterRenderAsync again, where the unchanged ids make it return at
        // once.
        StateHasChanged();
    }

    private void OnStateChanged()
    {
        // StateChanged can be raised off the renderer's synchronization context, so the render is
        // marshalled through InvokeAsync rather than called directly.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>The callback that lets a finished agent's message reopen its run.</summary>
    /// <returns>
    /// The callback, or the empty callback when the run can no longer be reopened.
    /// </returns>
    private EventCallback<string> FinishedAgentMessage(RunSummary summary)
    {
        // The default EventCallback has no delegate, which the agent view sees as HasDelegate
        // being false.
        if (!RunState.CanReopen(summary.Status, summary.Landing, summary.Agent)) return default;
        return EventCallback.Factory.Create<string>(this,
            text => MessageBus.PublishAsync(new ReopenRun(summary.Run.Id, text)));
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Set first, so a lookup still awaiting in OnAfterRenderAsync sees it and drops its
        // result.
        _disposed = true;
        // Detaching lets the long-lived store stop calling into a disposed page and stop holding
        // it in memory.
        State.StateChanged -= OnStateChanged;
    }

    /// <summary>The tabs of the page's body.</summary>
    private enum RunTab
    {
        /// <summary>
        /// The zero value is the tab shown when the page opens, since the field starts unassigned.
        /// </summary>
        Conversation = 0,
        Changes = 1,
        Checks = 2,
    }
}

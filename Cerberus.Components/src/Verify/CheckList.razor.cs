/*
 * Shows a project's checks for one worktree, with their latest stored results and whether each
 * result still matches the worktree's current commit. LoadAsync pulls the check list, this
 * worktree's results and the HEAD commit. It runs whenever parameters are set, and again when a
 * matching run-changed or checks-changed event arrives through the message bus base class.
 * Rendering has three states: nothing until that first load finishes, an empty state with a setup
 * button, or a header, one row per check and an output pane. Run, stop and run-all go to
 * ICheckRunner, and every render asks the runner which checks are running. The selected check
 * decides what the output pane shows.
 */
#nullable enable

using Cerberus.Components.Shared;
using Cerberus.Components.Terminals;
using Cerberus.Components.Theme;
using Cerberus.Core.Verify;
using Cerberus.Core.Verify.Events;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Verify;

/// <summary>
/// The repo's checks in a worktree, each with its own run control and latest
/// result.
///
/// A check's output is a terminal: a <see cref="HostedTerminalView"/>
/// keyed by the worktree and check together. The check keeps running while you
/// are looking somewhere else, and opening an already-running check attaches to
/// its live output rather than starting again.
/// </summary>
public class CheckList : ComponentConsumer<CheckRunChangedEvent, RepoChecksChangedEvent>
{
    /// <summary>
    /// Added as a bare attribute on every element this component emits, including the raw spacer
    /// markup, so the scoped styles for these classes match.
    /// </summary>
    private const string CssScope = "b-oolxl5i3cb";

    /// <summary>
    /// Its Id keys results, runner calls and terminals. Its ProjectId picks the check list and the
    /// project used for names and setup.
    /// </summary>
    [Parameter, EditorRequired]
    public Worktree Worktree { get; set; } = null!;

    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = null!;
    [Inject] private ICheckRunner Runner { get; set; } = null!;
    [Inject] private ICheckService Checks { get; set; } = null!;

    private IReadOnlyList<RepoCheck> _checks = [];
    /// <summary>
    /// Keyed by check id, so a check with no stored result simply has no entry and renders as not
    /// run.
    /// </summary>
    private Dictionary<Guid, CheckResult> _results = [];
    /// <summary>
    /// The commit the runner reports for the worktree now. While it is null, no result is marked
    /// out of date.
    /// </summary>
    private string? _head;

    /// <summary>
    /// Which check's terminal is open.
    /// </summary>
    private Guid? _selected;

    /// <summary>
    /// Whether the first load has completed. The empty state means "no checks
    /// configured", so it has to wait for that load to know that is true -
    /// showing it first would mean it flashes up on every worktree switch.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Looks the project up in the current workspace on every read. It falls back to "this repo"
    /// when there is no workspace or no project with the worktree's ProjectId.
    /// </summary>
    private string RepoName
    {
        get
        {
            var project = WorkspaceService.CurrentWorkspace?.Projects
                .FirstOrDefault(p => p.Id == Worktree.ProjectId);
            return project?.Name ?? "this repo";
        }
    }

    /// <summary>
    /// Sequence numbers are literal constants tied to each call site so the renderer can match
    /// frames between renders. Keep them fixed when editing rather than computing them.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_loaded && _checks.Count == 0)
        {
            // The empty state still offers the same setup dialog as the "Edit checks" button, so a
            // repo with no checks can get some.
            builder.OpenComponent<CerberusEmptyState>(0);
            builder.AddComponentParameter(1, "Icon", CerberusIcons.Checks);
            builder.AddComponentParameter(2, "Title", "No checks for " + RepoName);
            builder.AddComponentParameter(3, "Description", "Checks are commands such as build and test, run in this worktree.");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MtButton>(5);
                content.AddComponentParameter(6, "Variant", Variant.Outlined);
                content.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetUpAsync));
                content.AddAttribute(8, "ChildContent", (RenderFragment)(label => label.AddContent(9, "Set up checks")));
                content.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Before the first load finishes, nothing is drawn at all.
        if (!_loaded) return;

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "check-list");
        builder.AddAttribute(12, CssScope);

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "check-list-header");
        builder.AddAttribute(15, CssScope);

        builder.OpenComponent<MudText>(16);
        builder.AddComponentParameter(17, "Typo", Typo.subtitle2);
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(text => text.AddContent(19, "Checks")));
        builder.CloseComponent();

        builder.AddMarkupContent(20, $"<span class=\"check-list-spacer\" {CssScope}></span>");

        builder.OpenComponent<MtButton>(21);
        builder.AddComponentParameter(22, "Size", Size.Small);
        builder.AddComponentParameter(23, "Variant", Variant.Text);
        builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SetUpAsync));
        builder.AddAttribute(25, "ChildContent", (RenderFragment)(label => label.AddContent(26, "Edit checks")));
        builder.CloseComponent();

        builder.OpenElement(28, "span");
        builder.AddAttribute(29, "class", "check-run-all");
        builder.AddAttribute(30, CssScope);
        builder.OpenComponent<MtButton>(31);
        builder.AddComponentParameter(32, "Size", Size.Small);
        builder.AddComponentParameter(33, "Variant", Variant.Outlined);
        builder.AddComponentParameter(34, "StartIcon", CerberusIcons.RunCheck);
        // Re-evaluated only on render. The button comes back once a run-changed event triggers a
        // reload and re-render.
        builder.AddComponentParameter(35, "Disabled", Runner.IsRunningAny(Worktree.Id));
        builder.AddComponentParameter(36, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RunAllAsync));
        builder.AddAttribute(37, "ChildContent", (RenderFragment)(label => label.AddContent(38, "Run all")));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        foreach (var check in _checks)
        {
            var result = _results.GetValueOrDefault(check.Id);
            var running = Runner.IsRunning(Worktree.Id, check.Id);

            builder.OpenElement(39, "div");
            // A non-selected row gets a trailing space and no extra class, because concatenating
            // null adds nothing.
            builder.AddAttribute(40, "class", "check-row pa-2 rounded " + (_selected == check.Id ? "check-row-selected" : null));
            // Only changes the selection. Blazor re-renders after the callback, which moves the
            // output pane to this check.
            builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Select(check.Id)));
            builder.AddAttribute(42, CssScope);
            // Keying rows by check id keeps each row's elements and child components with its
            // check when the list is reordered or grows.
            builder.SetKey(check.Id);

            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "check-status");
            builder.AddAttribute(45, CssScope);
            if (running)
            {
                builder.OpenComponent<MudProgressCircular>(46);
                builder.AddComponentParameter(47, "Indeterminate", true);
                builder.AddComponentParameter(48, "Size", Size.Small);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<MudIcon>(49);
                builder.AddComponentParameter(50, "Icon", StatusIcon(result));
                builder.AddComponentParameter(51, "Color", StatusColor(result));
                builder.AddComponentParameter(52, "Size", Size.Small);
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "check-details");
            builder.AddAttribute(56, CssScope);

            builder.OpenComponent<MudText>(57);
            builder.AddComponentParameter(58, "Typo", Typo.body2);
            builder.AddComponentParameter(59, "Class", "text-truncate");
            builder.AddAttribute(60, "ChildContent", (RenderFragment)(text => text.AddContent(61, check.Name)));
            builder.CloseComponent();

            builder.OpenComponent<MudText>(63);
            builder.AddComponentParameter(64, "Typo", Typo.caption);
            builder.AddComponentParameter(65, "Class", "mud-text-secondary text-truncate");
            builder.AddAttribute(66, "ChildContent", (RenderFragment)(text => text.AddContent(67, check.Command)));
            builder.CloseComponent();

            if (result is not null)
            {
                builder.OpenComponent<MudText>(68);
                builder.AddComponentParameter(69, "Typo", Typo.caption);
                builder.AddComponentParameter(70, "Class", "mud-text-secondary");
                builder.AddAttribute(71, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(72, Describe(result));
                    // Only shown when both the result's commit and HEAD are known and differ.
                    if (IsOutOfDate(result))
                    {
                        text.OpenElement(73, "span");
                        text.AddAttribute(74, "class", "check-out-of-date");
                        text.AddAttribute(75, CssScope);
                        text.AddMarkupContent(76, " · Ran on ");
                        text.AddContent(77, Short(result.Commit));
                        text.AddContent(78, ", HEAD is now ");
                        text.AddContent(79, Short(_head));
                        text.CloseElement();
                    }
                }));
                builder.CloseComponent();
            }

            builder.CloseElement();

            if (running)
            {
                builder.OpenElement(80, "span");
                builder.AddAttribute(81, "class", "check-stop");
                // Stops the click reaching the row's own onclick, so pressing Stop leaves the
                // current selection alone.
                builder.AddEventStopPropagationAttribute(82, "onclick", true);
                builder.AddAttribute(83, CssScope);
                builder.OpenComponent<MtIconButton>(84);
                builder.AddComponentParameter(85, "Icon", CerberusIcons.Stop);
                builder.AddComponentParameter(86, "Size", Size.Small);
                builder.AddComponentParameter(87, "Color", Color.Error);
                builder.AddComponentParameter(88, "Tooltip", "Stop");
                builder.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create(this, () => Runner.StopAsync(Worktree.Id, check.Id)));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(90, "span");
                builder.AddAttribute(91, "class", "check-run");
                // Also stops propagation. RunAsync selects the check itself before starting it.
                builder.AddEventStopPropagationAttribute(92, "onclick", true);
                builder.AddAttribute(93, CssScope);
                builder.OpenComponent<MtIconButton>(94);
                builder.AddComponentParameter(95, "Icon", CerberusIcons.RunCheck);
                builder.AddComponentParameter(96, "Size", Size.Small);
                builder.AddComponentParameter(97, "Tooltip", "Run");
                builder.AddComponentParameter(98, "OnClick", EventCallback.Factory.Create(this, () => RunAsync(check.Id)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        if (_selected is { } selected)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "check-output");
            builder.AddAttribute(101, CssScope);
            builder.OpenComponent<HostedTerminalView>(102);
            // A running check passes its runner key, so the view attaches to the live terminal.
            // Otherwise the key is null and the view shows the stored output, which is null when
            // the check has no result yet.
            builder.AddComponentParameter(103, "Key",
                Runner.IsRunning(Worktree.Id, selected) ? ICheckRunner.KeyFor(Worktree.Id, selected) : null);
            builder.AddComponentParameter(104, "Output", _results.GetValueOrDefault(selected)?.Output);
            builder.AddComponentParameter(105, "ReadOnly", true);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Reloads on every parameter set, including when the same worktree is passed again.
    /// </summary>
    protected override Task OnParametersSetAsync() => LoadAsync();

    /// <summary>
    /// The three reads run one after another. _loaded is set only after all of them succeed, so the
    /// first real render never shows partial data.
    /// </summary>
    private async Task LoadAsync()
    {
        _checks = await Checks.GetChecksAsync(Worktree.ProjectId);
        // ToDictionary throws if two results share a CheckId, so at most one result per check is
        // expected here.
        _results = (await Checks.GetResultsAsync(Worktree.Id))
            .ToDictionary(r => r.CheckId);
        _head = await Runner.CurrentCommitAsync(Worktree.Id);

        // Open on whatever is running now, or the first check when nothing is.
        // Picked once - reopening clobbered a check you had just clicked over.
        _selected ??= _checks.FirstOrDefault(c => Runner.IsRunning(Worktree.Id, c.Id))?.Id
            ?? _checks.FirstOrDefault()?.Id;

        _loaded = true;
    }

    private void Select(Guid checkId) => _selected = checkId;

    /// <summary>
    /// Selecting before the await lets the pane switch to this check. Once the runner reports it
    /// running, the pane gets the live key.
    /// </summary>
    private async Task RunAsync(Guid checkId)
    {
        _selected = checkId;
        await Runner.RunAsync(Worktree.Id, checkId);
    }

    private async Task RunAllAsync()
    {
        // Points the pane at the first check in list order, or null when there are none, before
        // every check starts.
        _selected = _checks.FirstOrDefault()?.Id;
        await Runner.RunAllAsync(Worktree.Id);
    }

    /// <summary>
    /// Does nothing when the worktree's project is not in the current workspace. Edits made in the
    /// dialog reach this list through RepoChecksChangedEvent, not through this method.
    /// </summary>
    private async Task SetUpAsync()
    {
        var project = WorkspaceService.CurrentWorkspace?.Projects
            .FirstOrDefault(p => p.Id == Worktree.ProjectId);
        if (project is null) return;

        await RepoChecksDialog.ShowAsync(DialogService, project);
    }

    /// <summary>
    /// A check's remembered output is what was true when it last ran. Once the
    /// worktree has moved on, that output is from code that is no longer here.
    /// </summary>
    private bool IsOutOfDate(CheckResult result) =>
        result.Commit is not null
            && _head is not null
            && !string.Equals(result.Commit, _head, StringComparison.Ordinal);

    /// <summary>
    /// A 40-character hash becomes its first 7 characters, "abc" stays "abc", and null becomes an
    /// empty string.
    /// </summary>
    private static string Short(string? commit) =>
        commit is { Length: > 7 } c ? c[..7] : commit ?? string.Empty;

    /// <summary>
    /// Builds the caption from how long ago the run started and how long it took. The text is fixed
    /// at render time and only changes when something re-renders.
    /// </summary>
    private static string Describe(CheckResult result)
    {
        var age = DateTime.UtcNow - result.StartedAt;
        // For example, 90 minutes ago gives TotalHours 1.5, which fails the first two tests and
        // passes TotalDays < 1, so it reads "1h ago".
        var when = age.TotalMinutes < 1 ? "just now"
            : age.TotalHours < 1 ? $"{(int)age.TotalMinutes}m ago"
            : age.TotalDays < 1 ? $"{(int)age.TotalHours}h ago"
            : $"{(int)age.TotalDays}d ago";

        // For example, 75 seconds gives "1m 15s" and 42 seconds gives "42s". The Seconds component
        // is clamped at 0, so a negative duration reads "0s".
        var how = result.Duration.TotalMinutes >= 1
            ? $"{(int)result.Duration.TotalMinutes}m {result.Duration.Seconds}s"
            : $"{Math.Max(result.Duration.Seconds, 0)}s";

        // A CouldNotStart result never ran a command, so it shows no duration.
        return result.Outcome switch
        {
            CheckOutcome.Stopped => $"Stopped · {when} · {how}",
            CheckOutcome.CouldNotStart => $"Could not start · {when}",
            _ => $"{when} · {how}",
        };
    }

    /// <summary>
    /// A null result gives a null Outcome and falls to the not-run icon. CouldNotStart shares the
    /// failed icon.
    /// </summary>
    private static string StatusIcon(CheckResult? result) => result?.Outcome switch
    {
        CheckOutcome.Passed => CerberusIcons.CheckPassed,
        CheckOutcome.Failed or CheckOutcome.CouldNotStart => CerberusIcons.CheckFailed,
        CheckOutcome.Stopped => CerberusIcons.CheckStopped,
        _ => CerberusIcons.CheckNotRun,
    };

    /// <summary>
    /// Stopped has no case here, so it takes the default color even though it has its own icon.
    /// </summary>
    private static Color StatusColor(CheckResult? result) => result?.Outcome switch
    {
        CheckOutcome.Passed => Color.Success,
        CheckOutcome.Failed or CheckOutcome.CouldNotStart => Color.Error,
        _ => Color.Default,
    };

    /// <summary>
    /// Ignores runs in other worktrees. The reload and StateHasChanged are dispatched through
    /// InvokeAsync because the bus calls this outside a UI event, so nothing would re-render on its
    /// own.
    /// </summary>
    protected override Task Consume(CheckRunChangedEvent message, CancellationToken ct)
    {
        if (message.WorktreeId != Worktree.Id) return Task.CompletedTask;
        return InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Filters by project rather than worktree, so every open list for any worktree of the edited
    /// project reloads.
    /// </summary>
    protected override Task Consume(RepoChecksChangedEvent message, CancellationToken ct)
    {
        if (message.ProjectId != Worktree.ProjectId) return Task.CompletedTask;
        return InvokeAsync(async () =>
        {
            await LoadAsync();
            StateHasChanged();
        });
    }
}

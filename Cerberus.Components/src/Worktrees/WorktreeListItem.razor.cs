/*
 * Renders one worktree as a row. BuildRenderTree places a HoverStack inside a host div and gives
 * it two fragments built by this component: BuildContent for the row body and BuildActions for the
 * buttons. The row body shows a status icon and badge, the name, branch and path, an optional
 * commit count, an optional check mark and an optional session-branch badge. Status icon, color
 * and text come from three parallel switches on Worktree.Status, and the check mark comes from the
 * Checks summary through CheckMark. Delete, diff and checks hand the worktree back to the parent
 * through event callbacks, while the folder and editor buttons act on Worktree.Path directly.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Verify;
using Cerberus.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.HoverStack;
using Mythetech.Framework.Infrastructure.Files;
using MudBlazor;
using Worktree = Cerberus.Core.Worktrees.Worktree;
using WorktreeStatus = Cerberus.Core.Worktrees.WorktreeStatus;

namespace Cerberus.Components.Worktrees;

public class WorktreeListItem : ComponentBase
{
    /// <summary>
    /// Used only by the open-folder action, which asks it to show Worktree.Path.
    /// </summary>
    [Inject] private IShowFileService ShowFileService { get; set; } = default!;

    /// <summary>
    /// Every builder method reads members of this value without a null check, so the row can't
    /// render until the parent sets it.
    /// </summary>
    [Parameter, EditorRequired] public Worktree Worktree { get; set; } = default!;
    /// <summary>
    /// Raised only by the delete button, which is disabled when IsSessionBranch is true; the
    /// component removes nothing itself.
    /// </summary>
    [Parameter] public EventCallback<Worktree> OnDelete { get; set; }
    [Parameter] public EventCallback<Worktree> OnViewDiff { get; set; }

    /// <summary>
    /// Latest check state of the worktree; a summary of checks in all shows
    /// a status mark on the row.
    /// </summary>
    [Parameter] public CheckSummary? Checks { get; set; }

    /// <summary>
    /// The session currently uses this worktree, so it can't be deleted.
    /// </summary>
    [Parameter] public bool IsSessionBranch { get; set; }

    /// <summary>
    /// Fires when the status mark is clicked, to open the checks in all.
    /// </summary>
    [Parameter] public EventCallback<Worktree> OnViewChecks { get; set; }

    /// <summary>
    /// The host div wraps the HoverStack. Content and actions are passed as method-group fragments,
    /// so each render reads the current parameters.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "worktree-list-item-host");
        builder.OpenComponent<HoverStack>(2);
        builder.AddComponentParameter(3, "Row", true);
        builder.AddComponentParameter(4, "AlignItems", AlignItems.Center);
        builder.AddComponentParameter(5, "Spacing", 3);
        builder.AddComponentParameter(6, "Class", "worktree-list-item pa-3 rounded");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)BuildContent);
        builder.AddComponentParameter(8, "Actions", (RenderFragment)BuildActions);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Children render in fixed order: status icon, details, commit badge, check span, session
    /// badge, status badge. Sequence numbers are literals, so the conditional blocks keep stable
    /// numbers from one render to the next.
    /// </summary>
    private void BuildContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudIcon>(0);
        builder.AddComponentParameter(1, "Icon", GetStatusIcon());
        builder.AddComponentParameter(2, "Color", GetStatusColor());
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "Class", "flex-shrink-0");
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(5);
        builder.AddComponentParameter(6, "Spacing", 1);
        builder.AddComponentParameter(7, "Class", "worktree-list-item-details");
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)BuildDetails);
        builder.CloseComponent();

        // Zero or a negative count shows no badge at all.
        if (Worktree.CommitCount > 0)
        {
            builder.OpenComponent<MtBadge>(9);
            builder.AddComponentParameter(10, "Size", Size.Small);
            builder.AddComponentParameter(11, "Variant", Variant.Outlined);
            builder.AddComponentParameter(12, "Color", Color.Info);
            builder.AddComponentParameter(13, "Class", "flex-shrink-0");
            builder.AddComponentParameter(14, "ChildContent", (RenderFragment)(badge =>
            {
                badge.AddContent(0, Worktree.CommitCount);
                badge.AddContent(1, " commit");
                // Adds the plural suffix for any count other than one: 1 gives "1 commit", 3 gives
                // "3 commits".
                badge.AddContent(2, Worktree.CommitCount != 1 ? "s" : "");
            }));
            builder.CloseComponent();
        }

        // The span is always emitted, and it stays empty when there is no mark.
        builder.OpenElement(15, "span");
        builder.AddAttribute(16, "class", "worktree-checks");
        // CheckMark is checked in order: running wins over failures, and any failure wins over a
        // pass. Passed needs Total above zero with every check passed. So Total 4, Passed 3,
        // Failed 0 gives null and no mark. Null Checks also gives null. The mark is computed once
        // per render and captured by the tooltip fragment.
        var mark = CheckMark();
        if (mark is not null)
        {
            builder.OpenComponent<MudTooltip>(17);
            builder.AddComponentParameter(18, "Text", CheckTooltip());
            builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(tooltip => BuildCheckMark(tooltip, mark)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (IsSessionBranch)
        {
            builder.OpenComponent<MtBadge>(20);
            builder.AddComponentParameter(21, "Size", Size.Small);
            builder.AddComponentParameter(22, "Variant", Variant.Outlined);
            builder.AddComponentParameter(23, "Color", Color.Primary);
            builder.AddComponentParameter(24, "Class", "flex-shrink-0");
            builder.AddComponentParameter(25, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, "Session branch")));
            builder.CloseComponent();
        }

        // Uses the same GetStatusColor as the status icon, so the icon and badge always share a
        // color.
        builder.OpenComponent<MtBadge>(26);
        builder.AddComponentParameter(27, "Size", Size.Small);
        builder.AddComponentParameter(28, "Color", GetStatusColor());
        builder.AddComponentParameter(29, "Variant", Variant.Filled);
        builder.AddComponentParameter(30, "Class", "flex-shrink-0");
        builder.AddComponentParameter(31, "ChildContent", (RenderFragment)(badge => badge.AddContent(0, GetStatusText())));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds three lines: the name, a branch row with its icon, and a path row with a copy button.
    /// Long text is truncated by CSS classes.
    /// </summary>
    private void BuildDetails(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Class", "text-truncate");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, Worktree.Name)));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(4);
        builder.AddComponentParameter(5, "Row", true);
        builder.AddComponentParameter(6, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(7, "Spacing", 1);
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudIcon>(0);
            row.AddComponentParameter(1, "Icon", CerberusIcons.GitBranch);
            row.AddComponentParameter(2, "Size", Size.Small);
            row.AddComponentParameter(3, "Class", "mud-text-secondary flex-shrink-0");
            row.CloseComponent();

            row.OpenComponent<MudText>(4);
            row.AddComponentParameter(5, "Typo", Typo.caption);
            row.AddComponentParameter(6, "Class", "mud-text-secondary text-truncate");
            row.AddComponentParameter(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, Worktree.Branch)));
            row.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudStack>(9);
        builder.AddComponentParameter(10, "Row", true);
        builder.AddComponentParameter(11, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(12, "Spacing", 1);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<MudText>(0);
            row.AddComponentParameter(1, "Typo", Typo.caption);
            row.AddComponentParameter(2, "Class", "mud-text-secondary text-truncate");
            row.AddComponentParameter(3, "ChildContent", (RenderFragment)(text => text.AddContent(0, Worktree.Path)));
            row.CloseComponent();

            // Copies the same Worktree.Path that the caption beside it displays.
            row.OpenComponent<MtCopyButton>(4);
            row.AddComponentParameter(5, "Text", Worktree.Path);
            row.AddComponentParameter(6, "Size", Size.Small);
            row.AddComponentParameter(7, "CopyTooltip", "Copy path");
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Static, because it needs only the precomputed mark. A running mark shows an indeterminate
    /// spinner instead of the icon, so the empty Icon of a running mark is never used. Each branch
    /// has its own sequence numbers.
    /// </summary>
    private static void BuildCheckMark(RenderTreeBuilder builder, Mark mark)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "worktree-checks-mark " + mark.Class);
        if (mark.Running)
        {
            builder.OpenComponent<MudProgressCircular>(2);
            builder.AddComponentParameter(3, "Indeterminate", true);
            builder.AddComponentParameter(4, "Size", Size.Small);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudIcon>(5);
            builder.AddComponentParameter(6, "Icon", mark.Icon);
            builder.AddComponentParameter(7, "Color", mark.Color);
            builder.AddComponentParameter(8, "Size", Size.Small);
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// The open-folder and checks buttons sit in class-named spans, while diff, editor and delete
    /// are emitted bare.
    /// </summary>
    private void BuildActions(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "worktree-open");
        builder.OpenComponent<MtIconButton>(2);
        builder.AddComponentParameter(3, "Icon", CerberusIcons.OpenInFinder);
        builder.AddComponentParameter(4, "Size", Size.Small);
        builder.AddComponentParameter(5, "Color", Color.Default);
        // The lambda reads Worktree.Path when clicked, not when the fragment is built.
        builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create(this, () => ShowFileService.ShowFolderAsync(Worktree.Path)));
        builder.AddComponentParameter(7, "Tooltip", "Open in Finder");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<OpenInEditorButton>(8);
        builder.AddComponentParameter(9, "Folder", Worktree.Path);
        builder.CloseComponent();

        builder.OpenComponent<MtIconButton>(10);
        builder.AddComponentParameter(11, "Icon", CerberusIcons.Diff);
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "Color", Color.Default);
        builder.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create(this, HandleViewDiff));
        builder.AddComponentParameter(15, "Tooltip", "View diff");
        builder.CloseComponent();

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "worktree-view-checks");
        builder.OpenComponent<MtIconButton>(18);
        builder.AddComponentParameter(19, "Icon", CerberusIcons.Checks);
        builder.AddComponentParameter(20, "Size", Size.Small);
        builder.AddComponentParameter(21, "Color", Color.Default);
        // Invokes the parent callback inline, unlike delete and diff, which go through handler
        // methods.
        builder.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create(this, () => OnViewChecks.InvokeAsync(Worktree)));
        builder.AddComponentParameter(23, "Tooltip", "Checks");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<MtIconButton>(24);
        builder.AddComponentParameter(25, "Icon", CerberusIcons.Delete);
        builder.AddComponentParameter(26, "Size", Size.Small);
        builder.AddComponentParameter(27, "Color", Color.Error);
        // Disabling is the only guard against deleting the session's worktree here, and the
        // tooltip below tells the user why.
        builder.AddComponentParameter(28, "Disabled", IsSessionBranch);
        builder.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create(this, HandleDelete));
        builder.AddComponentParameter(30, "Tooltip", IsSessionBranch ? "The session uses this worktree" : "Delete worktree");
        builder.CloseComponent();
    }

    /// <summary>
    /// Forwards the current worktree to the parent, which decides what deletion means.
    /// </summary>
    private async Task HandleDelete()
    {
        await OnDelete.InvokeAsync(Worktree);
    }

    /// <summary>
    /// Forwards the current worktree to the parent, which opens the diff view.
    /// </summary>
    private async Task HandleViewDiff()
    {
        await OnViewDiff.InvokeAsync(Worktree);
    }

    /// <summary>
    /// Any status not listed falls back to the generic worktree icon. This switch, GetStatusColor
    /// and GetStatusText must all be extended together when a status is added.
    /// </summary>
    private string GetStatusIcon() => Worktree.Status switch
    {
        WorktreeStatus.Active => CerberusIcons.Running,
        WorktreeStatus.Idle => CerberusIcons.Idle,
        WorktreeStatus.HasChanges => CerberusIcons.Diff,
        WorktreeStatus.HasConflicts => CerberusIcons.Warning,
        WorktreeStatus.Merged => CerberusIcons.Merge,
        WorktreeStatus.Deleted => CerberusIcons.Delete,
        _ => CerberusIcons.Worktree
    };

    /// <summary>
    /// Deleted and any unlisted status both map to Color.Default.
    /// </summary>
    private Color GetStatusColor() => Worktree.Status switch
    {
        WorktreeStatus.Active => Color.Success,
        WorktreeStatus.Idle => Color.Info,
        WorktreeStatus.HasChanges => Color.Warning,
        WorktreeStatus.HasConflicts => Color.Error,
        WorktreeStatus.Merged => Color.Primary,
        WorktreeStatus.Deleted => Color.Default,
        _ => Color.Default
    };

    /// <summary>
    /// Unlisted statuses read "Unknown". Changes and Conflicts are shortened labels for HasChanges
    /// and HasConflicts.
    /// </summary>
    private string GetStatusText() => Worktree.Status switch
    {
        WorktreeStatus.Active => "Active",
        WorktreeStatus.Idle => "Idle",
        WorktreeStatus.HasChanges => "Changes",
        WorktreeStatus.HasConflicts => "Conflicts",
        WorktreeStatus.Merged => "Merged",
        WorktreeStatus.Deleted => "Deleted",
        _ => "Unknown"
    };

    /// <summary>
    /// The check status mark for the worktree, or null when there is
    /// nothing to show.
    /// </summary>
    private Mark? CheckMark() => Checks switch
    {
        { Running: true } => new("worktree-checks-running", string.Empty, Color.Default, Running: true),
        { Failed: > 0 } => new("worktree-checks-failed", CerberusIcons.CheckFailed, Color.Error, Running: false),
        { Total: > 0 } when Checks!.Passed == Checks.Total =>
            new("worktree-checks-passed", CerberusIcons.CheckPassed, Color.Success, Running: false),
        _ => null
    };

    /// <summary>
    /// Example: Passed 3, Failed 1, Total 5 gives "Checks: 3 passed, 1 failed, 5 in all".
    /// BuildContent calls this only when a mark exists, and a mark needs non-null Checks, so the
    /// empty-string branch is not reached from there.
    /// </summary>
    private string CheckTooltip() => Checks is { } summary
        ? $"Checks: {summary.Passed} passed, {summary.Failed} failed, {summary.Total} in all"
        : string.Empty;

    /// <summary>
    /// Class is appended to the base mark class. Icon and Color are used only when Running is
    /// false.
    /// </summary>
    private sealed record Mark(string Class, string Icon, Color Color, bool Running);
}

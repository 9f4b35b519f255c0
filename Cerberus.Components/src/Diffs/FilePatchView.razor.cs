/*
 * Renders one file's diff from data the caller has already loaded: an optional header built from a
 * DiffFile and an optional body built from a FilePatch. The body shows a single notice for a
 * missing, binary, too-large or empty patch, and otherwise a table of hunks and lines. A patch
 * longer than LargePatchLines stays behind a notice until the user clicks Show anyway, which sets
 * _showLarge. OnParametersSet clears that flag whenever a different FilePatch instance arrives, so
 * the choice holds only for the patch it was made on.
 */
using Cerberus.Core.Diffs;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Buttons;

namespace Cerberus.Components.Diffs;

/// <summary>
/// Presentational single-file patch. The caller has already loaded the hunks;
/// this only tabulates them, so it never loads anything itself.
/// </summary>
public class FilePatchView : ComponentBase
{
    /// <summary>Diffs with more lines than this start collapsed.</summary>
    [Parameter] public int LargePatchLines { get; set; } = 3000;

    [Parameter] public DiffFile? File { get; set; }

    [Parameter] public FilePatch? Patch { get; set; }

    /// <summary>
    /// _shownPatch records which patch _showLarge belongs to, and the flag means the user asked to
    /// see that large patch in full.
    /// </summary>
    private FilePatch? _shownPatch;
    private bool _showLarge;

    protected override void OnParametersSet()
    {
        // This compares references, not contents. Passing the same instance again keeps the user's
        // choice, while a new instance with equal contents collapses again.
        if (!ReferenceEquals(Patch, _shownPatch))
        {
            _shownPatch = Patch;
            _showLarge = false;
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-patch");

        if (File is not null)
        {
            // Regions give each helper its own sequence number space, so RenderHeader and
            // RenderPatch can number from 0 without clashing with the frames in this method.
            builder.OpenRegion(2);
            RenderHeader(builder, File);
            builder.CloseRegion();
        }

        if (Patch is not null)
        {
            builder.OpenRegion(3);
            RenderPatch(builder, Patch);
            builder.CloseRegion();
        }

        builder.CloseElement();
    }

    private static void RenderHeader(RenderTreeBuilder builder, DiffFile file)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-patch-header");

        builder.OpenComponent<MtBadge>(2);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "Variant", Variant.Outlined);
        // The badge's color and its text both come from the file's Status through
        // DiffStatusDisplay.
        builder.AddComponentParameter(5, "Color", DiffStatusDisplay.Color(file.Status));
        builder.AddComponentParameter(6, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, DiffStatusDisplay.Label(file.Status))));
        builder.CloseComponent();

        builder.AddMarkupContent(7, " ");

        builder.OpenElement(8, "span");
        builder.AddAttribute(9, "class", "file-patch-path");
        builder.AddContent(10, file.Path);
        builder.CloseElement();

        // The old path appears only when OldPath is set, and it is rendered as "from " followed by
        // the old path.
        if (file.OldPath is not null)
        {
            builder.OpenElement(11, "span");
            builder.AddAttribute(12, "class", "file-patch-old-path");
            builder.AddContent(13, "from ");
            builder.AddContent(14, file.OldPath);
            builder.CloseElement();
        }

        // The added and deleted counts are left out for binary files and for files that are too
        // large.
        if (!file.IsBinary && !file.IsTooLarge)
        {
            builder.OpenElement(15, "span");
            builder.AddAttribute(16, "class", "diff-count-added");
            builder.AddContent(17, "+");
            builder.AddContent(18, file.LinesAdded);
            builder.CloseElement();

            builder.AddMarkupContent(19, " ");

            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "diff-count-deleted");
            builder.AddContent(22, "-");
            builder.AddContent(23, file.LinesDeleted);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderPatch(RenderTreeBuilder builder, FilePatch patch)
    {
        // The first matching case wins, so a missing file shows its notice even if other flags are
        // set, and the large-patch check runs only for text patches that have hunks. With the
        // default limit, a LineCount of 3500 shows the notice until Show anyway is clicked, while
        // a count of exactly 3000 renders the lines, because the test is strictly greater than.
        if (patch.FileMissing)
        {
            builder.AddMarkupContent(0, "<div class=\"file-patch-notice\">This file no longer exists. Refresh to update the list.</div>");
        }
        else if (patch.IsBinary)
        {
            builder.AddMarkupContent(1, "<div class=\"file-patch-notice\">Binary file not shown.</div>");
        }
        else if (patch.IsTooLarge)
        {
            builder.AddMarkupContent(2, "<div class=\"file-patch-notice\">This file is too large to show here.</div>");
        }
        else if (patch.Hunks.Count == 0)
        {
            builder.AddMarkupContent(3, "<div class=\"file-patch-notice\">No content changes.</div>");
        }
        else if (patch.LineCount > LargePatchLines && !_showLarge)
        {
            builder.OpenRegion(4);
            RenderLargeNotice(builder, patch);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(5);
            RenderLines(builder, patch);
            builder.CloseRegion();
        }
    }

    private void RenderLargeNotice(RenderTreeBuilder builder, FilePatch patch)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "file-patch-notice");

        builder.OpenElement(2, "span");
        builder.AddContent(3, "This diff has ");
        // N0 formats the count with the current culture's group separators and no decimals, so
        // 12345 shows as 12,345 under en-US.
        builder.AddContent(4, patch.LineCount.ToString("N0"));
        builder.AddContent(5, " lines, which can take a while to show.");
        builder.CloseElement();

        builder.AddMarkupContent(6, " ");

        builder.OpenComponent<MtButton>(7);
        builder.AddComponentParameter(8, "Variant", Variant.Outlined);
        builder.AddComponentParameter(9, "Size", Size.Small);
        builder.AddComponentParameter(10, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, () => { _showLarge = true; }));
        builder.AddComponentParameter(11, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, "Show anyway")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    private static void RenderLines(RenderTreeBuilder builder, FilePatch patch)
    {
        // Each hunk becomes a header row that spans all three columns (old number, new number,
        // text), followed by one row per line. The rows carry no keys, so re-renders match them by
        // position.
        builder.OpenElement(0, "table");
        builder.AddAttribute(1, "class", "file-patch-lines");

        foreach (var hunk in patch.Hunks)
        {
            builder.OpenElement(2, "tr");
            builder.AddAttribute(3, "class", "hunk-header");
            builder.OpenElement(4, "td");
            builder.AddAttribute(5, "colspan", "3");
            builder.AddContent(6, hunk.Header);
            builder.CloseElement();
            builder.CloseElement();

            foreach (var line in hunk.Lines)
            {
                builder.OpenElement(7, "tr");
                // The row's class joins diff-line with the kind-specific class from LineClass.
                builder.AddAttribute(8, "class", "diff-line " + LineClass(line));

                builder.OpenElement(9, "td");
                builder.AddAttribute(10, "class", "line-number");
                builder.AddContent(11, line.OldLineNumber);
                builder.CloseElement();

                builder.OpenElement(12, "td");
                builder.AddAttribute(13, "class", "line-number");
                builder.AddContent(14, line.NewLineNumber);
                builder.CloseElement();

                builder.OpenElement(15, "td");
                builder.AddAttribute(16, "class", "line-text");
                builder.OpenElement(17, "span");
                builder.AddAttribute(18, "class", "line-marker");
                builder.AddContent(19, Marker(line));
                builder.CloseElement();
                builder.AddContent(20, line.Text);
                // The no-newline marker is placed inside the text cell, after the line's text.
                if (line.NoNewlineAtEnd)
                {
                    builder.AddMarkupContent(21, "<span class=\"no-newline\" title=\"No newline at end of file\">no newline</span>");
                }
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Any kind other than Added or Deleted is styled as context. Marker uses the same mapping and
    /// gives context lines a space as their marker.
    /// </summary>
    private static string LineClass(DiffLine line) => line.Kind switch
    {
        DiffLineKind.Added => "diff-line-added",
        DiffLineKind.Deleted => "diff-line-deleted",
        _ => "diff-line-context",
    };

    private static string Marker(DiffLine line) => line.Kind switch
    {
        DiffLineKind.Added => "+",
        DiffLineKind.Deleted => "-",
        _ => " ",
    };
}

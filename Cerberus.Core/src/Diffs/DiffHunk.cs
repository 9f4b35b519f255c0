/*
 * Describes one unified-diff hunk: its old and new line ranges, an optional section label and the
 * lines it contains.
 */
namespace Cerberus.Core.Diffs;

public sealed record DiffHunk(
    int OldStart,
    int OldCount,
    int NewStart,
    int NewCount,
    string Section,
    IReadOnlyList<DiffLine> Lines)
{
    /// <summary>
    /// The section text follows the closing @@ only when non-empty; for example, OldStart 3 and
    /// OldCount 2 render as "-3,2".
    /// </summary>
    public string Header => string.IsNullOrEmpty(Section)
        ? $"@@ -{OldStart},{OldCount} +{NewStart},{NewCount} @@"
        : $"@@ -{OldStart},{OldCount} +{NewStart},{NewCount} @@ {Section}";
}

using Cerberus.Core.Diffs;
using MudBlazor;

namespace Cerberus.Components.Diffs;

/// <summary>
/// How each <see cref="DiffFileStatus"/> reads: a git status letter, a word, and an accent.
/// Shared by the file list and the patch header so they can't drift apart.
/// </summary>
public static class DiffStatusDisplay
{
    /// <summary>
    /// Unlisted statuses, including Modified, fall through to "M"; a new status shows as modified
    /// until added here.
    /// </summary>
    public static string Letter(DiffFileStatus status) => status switch
    {
        DiffFileStatus.Added => "A",
        DiffFileStatus.Deleted => "D",
        DiffFileStatus.Renamed => "R",
        DiffFileStatus.Copied => "C",
        DiffFileStatus.TypeChanged => "T",
        _ => "M"
    };

    /// <summary>
    /// The fallback matches Letter, so both read as modified for the same statuses.
    /// </summary>
    public static string Label(DiffFileStatus status) => status switch
    {
        DiffFileStatus.Added => "Added",
        DiffFileStatus.Deleted => "Deleted",
        DiffFileStatus.Renamed => "Renamed",
        DiffFileStatus.Copied => "Copied",
        DiffFileStatus.TypeChanged => "Type changed",
        _ => "Modified"
    };

    /// <summary>
    /// Renamed and Copied share an accent since both move content; unlisted statuses take the
    /// modified accent.
    /// </summary>
    public static Color Color(DiffFileStatus status) => status switch
    {
        DiffFileStatus.Added => MudBlazor.Color.Success,
        DiffFileStatus.Deleted => MudBlazor.Color.Error,
        DiffFileStatus.Renamed or DiffFileStatus.Copied => MudBlazor.Color.Info,
        DiffFileStatus.TypeChanged => MudBlazor.Color.Default,
        _ => MudBlazor.Color.Warning
    };
}

namespace Cerberus.Core.Diffs;

/// <summary>
/// Totals are recomputed from Files on every read.
/// </summary>
public sealed class DiffSummary
{
    public required DiffRequest Request { get; init; }

    /// <summary>
    /// The common ancestor diffed against. The branch can move away without
    /// changing this.
    /// </summary>
    public required string MergeBase { get; init; }

    public IReadOnlyList<DiffFile> Files { get; init; } = [];

    public int CommitsAhead { get; init; }

    public bool HasUncommittedChanges { get; init; }

    /// <summary>
    /// Too-large and binary files add zero, so totals can undercount.
    /// </summary>
    public int LinesAdded => Files.Sum(file => file.LinesAdded);

    public int LinesDeleted => Files.Sum(file => file.LinesDeleted);
}

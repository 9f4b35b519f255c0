using System.Diagnostics.CodeAnalysis;

namespace Cerberus.Core.Diffs;

/// <summary>
/// One changed file; counts are meaningless when binary or too large.
/// </summary>
public sealed record DiffFile
{
    public required string Path { get; init; }

    /// <summary>
    /// Set only when the file moved, holding its previous path.
    /// </summary>
    public string? OldPath { get; init; }

    public DiffFileStatus Status { get; init; }

    public int LinesAdded { get; init; }

    public int LinesDeleted { get; init; }

    /// <summary>
    /// The change is not a text diff and cannot be shown as lines.
    /// </summary>
    public bool IsBinary { get; init; }

    public bool IsUntracked { get; init; }

    /// <summary>
    /// The change is text but too large to diff. Its counts are unknown rather
    /// than zero: it is not additions and deletions, it is an omission.
    /// </summary>
    public bool IsTooLarge { get; init; }
}

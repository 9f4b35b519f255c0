namespace Cerberus.Core.Diffs;

public sealed class FilePatch
{
    /// <summary>
    /// Shared instance; compare flags rather than creating new missing patches.
    /// </summary>
    public static FilePatch Missing { get; } = new() { FileMissing = true };

    public IReadOnlyList<DiffHunk> Hunks { get; init; } = [];

    public bool IsBinary { get; init; }

    /// <summary>
    /// Nothing at that path to show — it was deleted between listing the files
    /// and asking for them.
    /// </summary>
    public bool FileMissing { get; init; }

    public bool IsTooLarge { get; init; }

    /// <summary>
    /// Counts every hunk line, context included; zero when binary, missing or too large.
    /// </summary>
    public int LineCount => Hunks.Sum(hunk => hunk.Lines.Count);
}

/*
 * One diff line with its kind, text and optional old and new line numbers.
 */
namespace Cerberus.Core.Diffs;

public sealed record DiffLine(
    DiffLineKind Kind,
    string Text,
    int? OldLineNumber,
    int? NewLineNumber)
{
    public bool NoNewlineAtEnd { get; init; }
}

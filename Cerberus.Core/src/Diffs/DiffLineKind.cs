/*
 * Whether a patch line is unchanged context, added or deleted.
 */
namespace Cerberus.Core.Diffs;

public enum DiffLineKind
{
    Context = 0,
    Added = 1,
    Deleted = 2,
}

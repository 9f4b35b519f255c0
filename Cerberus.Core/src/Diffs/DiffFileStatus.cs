/*
 * The kinds of change a diff records for one file.
 */
namespace Cerberus.Core.Diffs;

public enum DiffFileStatus
{
    Added = 0,
    Modified = 1,
    Deleted = 2,
    Renamed = 3,
    Copied = 4,
    TypeChanged = 5,
}

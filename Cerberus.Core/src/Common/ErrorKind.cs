/*
 * Failure categories for path, git, workspace and configuration operations, with Unknown as the
 * catch-all.
 */
namespace Cerberus.Core.Common;

public enum ErrorKind
{
    PathNotFound = 0,
    NotGitRepository = 1,
    DirectoryCreationFailed = 2,
    ConfigurationError = 3,
    AlreadyExists = 4,
    NoWorkspaceOpen = 5,
    GitCommandFailed = 6,
    InUse = 7,
    OpenElsewhere = 8,
    Unknown = 9,
}

/*
 * Which hosting service a git remote belongs to, or Unknown.
 */
namespace Cerberus.Core.Landing;

public enum GitHostKind
{
    GitHub = 0,
    GitLab = 1,
    Bitbucket = 2,
    AzureDevOps = 3,
    Unknown = 4,
}

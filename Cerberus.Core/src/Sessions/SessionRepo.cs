using Cerberus.Core.Landing;

namespace Cerberus.Core.Sessions;

public sealed class SessionRepo
{
    public Guid ProjectId { get; set; }
    /// <summary>
    /// BaseBranch and BranchName are declared non-null but start unset, so assign them before use.
    /// </summary>
    public string BaseBranch { get; set; } = null!;

    /// <summary>
    /// The short name slugged from the session's name, used to decide this repo's branch.
    /// </summary>
    public string? BranchSlug { get; set; }

    public string BranchName { get; set; } = null!;

    /// <summary>Null until the worktree has been created.</summary>
    public Guid? WorktreeId { get; set; }
    public SessionLanding? Landing { get; set; }
}

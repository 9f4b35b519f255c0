namespace Cerberus.Core.Landing;

/// <summary>
/// Where one repository stands in landing a session's work.
///
/// Landed and NotStarted are deliberately different: a mixed bundle lands what it can
/// and reports what is left, and that only works if a repository that was never
/// attempted is neither green nor mistaken for one that landed.
/// </summary>
public enum RepoLandingState
{
    /// <summary>
    /// Only NotStarted means never attempted; code that asks "did this repository land" has to test
    /// Landed, not "not NotStarted".
    /// </summary>
    NotStarted,
    Working,
    Ready,
    Landed,
}

/*
 * The three ways a session's branch can be landed.
 */
namespace Cerberus.Core.Landing;

public enum LandingMethod
{
    OpenPullRequest = 0,
    Push = 1,
    MergeLocally = 2,
}

namespace Cerberus.Core.Landing;

/// <summary>
/// Each host says whether it serves a remote before a pull request is opened through it.
/// </summary>
public interface IGitHost
{
    bool Matches(GitRemote remote);

    Task<PullRequestResult> OpenPullRequestAsync(PullRequestRequest request, CancellationToken ct = default);
}

/*
 * Describes a git host that claims remotes through Matches and opens a pull request from a request
 * record, reporting whether one was created and its URL.
 */
using Mythetech.Agents;
using Mythetech.Framework.Desktop.OS;

namespace Cerberus.Core.Landing;

public interface IGitHost
{
    public bool Matches(GitRemote remote);

    public Task<PullRequestResult> OpenPullRequestAsync(PullRequestRequest request, CancellationToken ct = default);
}

public sealed record PullRequestRequest(GitRemote Remote, string RepoPath, string BaseBranch,
    string HeadBranch, string Title, string Body);

public sealed record PullRequestResult(bool Created, string Url);

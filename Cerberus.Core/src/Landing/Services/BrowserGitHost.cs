/*
 * Git host that does not create a pull request itself. It builds the host's new-pull-request web
 * page URL and returns it with Created false, for the caller to open.
 */
using Mythetech.Agents;
using Mythetech.Framework.Desktop.OS;

namespace Cerberus.Core.Landing.Services;

internal sealed class BrowserGitHost : IGitHost
{
    public bool Matches(GitRemote remote) => remote.Kind is GitHostKind.GitHub
        or GitHostKind.GitLab or GitHostKind.Bitbucket;

    public Task<PullRequestResult> OpenPullRequestAsync(PullRequestRequest request,
        CancellationToken ct = default)
    {
        var page = NewPullRequestUrl(request.Remote, request.BaseBranch, request.HeadBranch);

        return Task.FromResult(new PullRequestResult(false, page));
    }

    public static string NewPullRequestUrl(GitRemote remote, string baseBranch, string headBranch)
    {
        // Percent-encodes one query part, so keys like merge_request[source_branch] keep their
        // brackets intact.
        static string Q(string value) => Uri.EscapeDataString(value);

        var repo = $"https://{remote.Host}/{remote.Owner}/{remote.Repo}";

        // GitHub puts branch names in the path unescaped; the others pass them as escaped query
        // values. Azure DevOps uses a _git path instead of the shared repo prefix, and any other
        // kind throws InvalidOperationException.
        return remote.Kind switch
        {
            GitHostKind.GitHub =>
                $"{repo}/compare/{baseBranch}...{headBranch}?expand=1",
            GitHostKind.GitLab =>
                $"{repo}/-/merge_requests/new?{Q("merge_request[source_branch]")}={Q(headBranch)}&{Q("merge_request[target_branch]")}={Q(baseBranch)}",
            GitHostKind.Bitbucket =>
                $"{repo}/pull-requests/new?source={Q(headBranch)}&dest={Q(baseBranch)}",
            GitHostKind.AzureDevOps =>
                $"https://{remote.Host}/{remote.Owner}/_git/{remote.Repo}/pullrequestcreate?sourceRef={Q(headBranch)}&targetRef={Q(baseBranch)}",
            _ => throw new InvalidOperationException($"{remote.Host} has no known pull request page.")
        };
    }
}

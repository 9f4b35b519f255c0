using System;
using System.Text.RegularExpressions;

namespace Cerberus.Core.Landing;

/// <summary>
/// A remote reduced to the parts a page URL needs: where it lives, whose it is, what it is called, and which host's conventions apply.
/// </summary>
public sealed partial record GitRemote(string Host, string Owner, string Repo, GitHostKind Kind)
{
    /// <summary>
    /// Reads a remote URL in any of the forms Git itself accepts, or reports that it cannot be read rather than guessing.
    /// </summary>
    /// <remarks>
    /// A convenience, never a requirement: a remote that does not parse costs only its link, so a surprising URL is a
    /// shortcoming and not a fault.
    /// </remarks>
    public static bool TryParse(string url, out GitRemote? remote)
    {
        remote = null;
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }

        // Checked first: this ssh host shares none of the other forms' shape, and `dev.azure.com` in the ordinary form is parsed below all the same.
        var azureSsh = AzureSsh().Match(url);
        if (azureSsh.Success)
        {
            remote = new GitRemote("dev.azure.com", $"{azureSsh.Groups["org"].Value}/{azureSsh.Groups["project"].Value}", azureSsh.Groups["repo"].Value, GitHostKind.AzureDevOps);
            return true;
        }

        // The scp-like form has no scheme, so it is tried first. UrlLike needs one of http, https,
        // ssh or git.
        var match = ScpLike().Match(url);
        if (!match.Success)
        {
            match = UrlLike().Match(url);
        }

        if (!match.Success)
        {
            return false;
        }

        // Lower-cased so KindOf's exact host names match regardless of the case used in the
        // remote.
        var host = match.Groups["host"].Value.ToLowerInvariant();
        var path = match.Groups["path"].Value.Trim('/');
        if (path.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
        {
            // Removes the four characters of ".git", whatever their case.
            path = path[..^4];
        }

        // Azure DevOps's page paths run organisation/project/_git/repository, so the owner becomes two segments and the `_git`
        // marker stops being taken for one.
        if (host == "dev.azure.com" &&
            path.Split('/') is { Length: 4 } azureParts &&
            azureParts[2] == "_git")
        {
            remote = new GitRemote(host, $"{azureParts[0]}/{azureParts[1]}", azureParts[3], GitHostKind.AzureDevOps);
            return true;
        }

        // The last segment is the repository, and everything before it is the owner — which account, or which organisation and
        // project, whatever the host calls that part. A path of one segment has no owner, and is not treated as having one.
        var cut = path.LastIndexOf('/');
        // -1 means there is only one segment. 0 cannot occur after the trim, but it would leave an
        // empty owner.
        if (cut <= 0)
        {
            return false;
        }

        remote = new GitRemote(host, path[..cut], path[(cut + 1)..], KindOf(host));
        return true;
    }

    /// <summary>Classifies a host by the hosts it stands in for, named exactly so a subdomain of someone else does not match.</summary>
    private static GitHostKind KindOf(string host) => host switch
    {
        "github.com" => GitHostKind.GitHub,
        "gitlab.com" => GitHostKind.GitLab,
        "bitbucket.org" => GitHostKind.Bitbucket,
        _ => GitHostKind.Unknown,
    };

    [GeneratedRegex(@"^[\w.-]+@(?<host>[\w.-]+):(?<path>[^\s]+)$")]
    private static partial Regex ScpLike();

    [GeneratedRegex(@"^(?:https?|ssh|git)://(?:[^@/\s]+@)?(?<host>[\w.-]+)(?::\d+)?/(?<path>[^\s]+)$")]
    private static partial Regex UrlLike();

    /// <summary>
    /// Azure DevOps's SSH form, which is not an instance of the shape any other host uses: the ssh host stands apart from the
    /// one on every other form, the organisation is a path segment, and a <c>v3</c> version marker has no counterpart elsewhere.
    /// </summary>
    /// <remarks>
    /// Matched on its own rather than through <see cref="UrlLike"/>, which it cannot be: a path segment is not a username, and
    /// the version marker is not the port every other form may carry. Reading it as one of them would parse from the wrong
    /// place and produce the wrong URL, silently.
    /// </remarks>
    [GeneratedRegex(@"^git@ssh\.dev\.azure\.com:v3/(?<org>[^/]+)/(?<project>[^/]+)/(?<repo>[^/\s]+)$")]
    private static partial Regex AzureSsh();
}

/*
 * Exercises the workspace service with no UI, on a provider built from the program's
 * registrations. One workspace is created, then a git repo and a plain folder are added in a
 * single call. That call still succeeds as a whole while reporting a status for each path, in the
 * order given.
 */
using Cerberus.Core.Workspaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Cerberus.Tests;

public class WorkspaceTests
{
    [Fact]
    public async Task CreatesWorkspaceAndAddsRepos_RefusingAFolderThatIsNoRepository()
    {
        await using var services = TestHost.CoreServices();
        var workspaces = services.GetRequiredService<IWorkspaceService>();
        var repo = TestHost.NewRepo("alpha");
        var plain = Directory.CreateDirectory(Path.Combine(TestHost.Home, "plain-" + Guid.NewGuid().ToString("N")[..6])).FullName;

        var workspace = await workspaces.CreateWorkspaceAsync("Try");
        var outcome = await workspaces.AddProjectsAsync(workspace.Id, [repo, plain]);

        // The second argument is shown as the failure message if the call failed as a whole.
        Assert.True(outcome.IsSuccess, outcome.ErrorMessage);
        Assert.Equal(RepoAddStatus.Added, outcome.Value!.Results[0].Status);
        Assert.Equal(RepoAddStatus.NotGitRepository, outcome.Value.Results[1].Status);
        Assert.Contains(await workspaces.GetWorkspacesAsync(), w => w.Id == workspace.Id && w.Name == "Try");
    }
}

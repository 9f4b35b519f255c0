using Cerberus.Core.Workspaces.Services;
using Microsoft.Extensions.DependencyInjection;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Workspaces;

public static class WorkspaceServiceCollectionExtensions
{
    /// <summary>
    /// The workspace service, the workspace this window was started on (<c>--workspace &lt;id&gt;</c>)
    /// and the handlers behind the add_repos and create_workspace tools. Program.cs registers
    /// IWorkspaceLocks.
    /// </summary>
    public static IServiceCollection AddWorkspaceService(this IServiceCollection services)
    {
        services.AddSingleton<IWorkspaceService, WorkspaceService>();
        services.AddSingleton(_ => StartupWorkspace.Parse(Environment.GetCommandLineArgs()));
        services.AddConsumer<AddReposToWorkspaceHandler>();
        services.AddConsumer<CreateWorkspaceWithReposHandler>();
        return services;
    }
}

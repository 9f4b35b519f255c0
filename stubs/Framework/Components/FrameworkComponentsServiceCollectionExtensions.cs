// Stand-in for outside code (Mythetech.Framework components): registers the services behind the framework's UI.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mythetech.Framework.Components.Dialogs;
using Mythetech.Framework.Infrastructure.Files;

namespace Mythetech.Framework.Components;

public static class FrameworkComponentsServiceCollectionExtensions
{
    /// <summary>The folder/file pickers (a MudBlazor dialog per circuit). Needs MudBlazor's services.</summary>
    public static IServiceCollection AddMythetechComponents(this IServiceCollection services)
    {
        services.TryAddScoped<IFileOpenService, DialogFileOpenService>();
        return services;
    }
}

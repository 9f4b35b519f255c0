// Stand-in for outside code (Mythetech.Framework initialization): startup hooks run once, in order.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Mythetech.Framework.Infrastructure.Initialization;

public interface IAsyncInitializationHook
{
    int Order { get; }
    string Name { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
}

public interface IAsyncInitializationHost
{
    /// <summary>Runs every registered hook once, by <see cref="IAsyncInitializationHook.Order"/>; later calls await the same run.</summary>
    Task InitializeAsync();
}

public sealed class AsyncInitializationHost(IServiceProvider services, ILogger<AsyncInitializationHost> logger) : IAsyncInitializationHost
{
    private readonly object _gate = new();
    private Task? _run;

    public Task InitializeAsync()
    {
        lock (_gate) return _run ??= Task.Run(RunAsync);
    }

    private async Task RunAsync()
    {
        foreach (var hook in services.GetServices<IAsyncInitializationHook>().OrderBy(h => h.Order))
        {
            try
            {
                logger.LogInformation("Initialization hook {Order} {Name} starting", hook.Order, hook.Name);
                await hook.InitializeAsync();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Initialization hook {Name} failed", hook.Name);
            }
        }
    }
}

public static class InitializationServiceCollectionExtensions
{
    public static IServiceCollection AddAsyncInitializationHook(this IServiceCollection services, Func<IServiceProvider, IAsyncInitializationHook> factory) =>
        services.AddSingleton(factory);

    public static IServiceCollection AddAsyncInitializationHook<THook>(this IServiceCollection services)
        where THook : class, IAsyncInitializationHook =>
        services.AddSingleton<IAsyncInitializationHook, THook>();
}

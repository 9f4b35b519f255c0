// Stand-in for outside code (Mythetech.Framework message bus): the in-memory bus and its DI helpers.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace Mythetech.Framework.Infrastructure.MessageBus;

public sealed class InMemoryMessageBus(IServiceProvider services, ILogger<InMemoryMessageBus> logger) : IMessageBus
{
    private readonly Dictionary<Type, List<object>> _subscribers = new();

    public async Task PublishAsync<T>(T message)
    {
        List<object> targets;
        lock (_subscribers)
            targets = _subscribers.TryGetValue(typeof(T), out var list) ? [.. list] : [];
        try
        {
            foreach (var registered in services.GetServices<IConsumer<T>>())
                if (registered is not null && !targets.Contains(registered)) targets.Add(registered);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Registered consumers of {Message} could not be resolved", typeof(T).Name);
        }

        // All consumers run at once, so one that never returns (a page left open in a closed tab)
        // does not hold the message back from the others.
        await Task.WhenAll(targets.Cast<IConsumer<T>>().Select(async consumer =>
        {
            try
            {
                await consumer.Consume(message);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Consumer} failed to consume {Message}", consumer.GetType().Name, typeof(T).Name);
            }
        }));
    }

    public void Subscribe<T>(IConsumer<T> consumer)
    {
        lock (_subscribers)
        {
            if (!_subscribers.TryGetValue(typeof(T), out var list)) _subscribers[typeof(T)] = list = [];
            if (!list.Contains(consumer)) list.Add(consumer);
        }
    }

    public void Unsubscribe<T>(IConsumer<T> consumer)
    {
        lock (_subscribers)
            if (_subscribers.TryGetValue(typeof(T), out var list)) list.Remove(consumer);
    }

    public Task<TRes> SendAsync<TReq, TRes>(TReq request)
    {
        var handler = services.GetService<IQueryHandler<TReq, TRes>>()
            ?? throw new InvalidOperationException($"No IQueryHandler<{typeof(TReq).Name}, {typeof(TRes).Name}> is registered");
        return handler.Handle(request);
    }
}

public static class MessageBusServiceCollectionExtensions
{
    /// <summary>
    /// Registers <typeparamref name="TImpl"/> as a singleton and forwards every <see cref="IConsumer{T}"/> and
    /// <see cref="IQueryHandler{TReq,TRes}"/> it implements to that instance, so the bus delivers to it.
    /// </summary>
    public static IServiceCollection AddConsumer<TImpl>(this IServiceCollection services) where TImpl : class
    {
        services.TryAddSingleton<TImpl>();
        foreach (var contract in typeof(TImpl).GetInterfaces().Where(i => i.IsGenericType
                     && (i.GetGenericTypeDefinition() == typeof(IConsumer<>) || i.GetGenericTypeDefinition() == typeof(IQueryHandler<,>))))
            services.AddSingleton(contract, sp => sp.GetRequiredService<TImpl>());
        return services;
    }
}

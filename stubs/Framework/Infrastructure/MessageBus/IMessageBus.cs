// Stand-in for outside code (Mythetech.Framework message bus): the bus contracts.
namespace Mythetech.Framework.Infrastructure.MessageBus;

/// <summary>In-process publish/subscribe and request/response bus.</summary>
public interface IMessageBus
{
    /// <summary>Delivers the message to every subscribed instance and every DI-registered <see cref="IConsumer{T}"/>.</summary>
    Task PublishAsync<T>(T message);

    void Subscribe<T>(IConsumer<T> consumer);

    void Unsubscribe<T>(IConsumer<T> consumer);

    /// <summary>Dispatches the request to the single DI-registered <see cref="IQueryHandler{TReq,TRes}"/>.</summary>
    Task<TRes> SendAsync<TReq, TRes>(TReq request);
}

public interface IConsumer<T>
{
    Task Consume(T message);
}

public interface IQueryHandler<TReq, TRes>
{
    Task<TRes> Handle(TReq message);
}

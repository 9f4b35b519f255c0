/*
 * Publishes a TaskFileChangedEvent on the message bus, carrying the task id and file path, each
 * time the base document watcher calls PublishChangedAsync.
 */
using Cerberus.Core.Tasks.Events;
using Cerberus.Core.Storage.Services;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Tasks.Services;

public sealed class TaskFileWatcherService : DocumentFileWatcher
{
    private readonly IMessageBus _messageBus;

    public TaskFileWatcherService(IMessageBus messageBus, ILogger<TaskFileWatcherService> logger) : base(logger)
    {
        _messageBus = messageBus;
    }

    /// <summary>
    /// Returns the bus's publish task without awaiting it here, so the caller's await covers
    /// delivery and any failure.
    /// </summary>
    protected override Task PublishChangedAsync(Guid id, string filePath)
        => _messageBus.PublishAsync(new TaskFileChangedEvent(id, filePath));
}

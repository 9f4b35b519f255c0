using Cerberus.Core.Plans.Events;
using Cerberus.Core.Storage.Services;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Plans.Services;

/// <summary>
/// Watches plan files and broadcasts a PlanFileChangedEvent when a
/// planning session (or another process) writes one, so the plan
/// editor can follow a plan that is being drafted on disk.
/// </summary>
public sealed class PlanFileWatcherService : DocumentFileWatcher
{
    private readonly IMessageBus _messageBus;

    /// <summary>Creates the watcher service.</summary>
    public PlanFileWatcherService(IMessageBus messageBus, ILogger<PlanFileWatcherService> logger)
        : base(logger)
    {
        // The base watcher decides when a change counts, and this class only turns each change
        // into a bus event.
        _messageBus = messageBus;
    }

    /// <inheritdoc />
    protected override Task PublishChangedAsync(Guid id, string filePath) =>
        _messageBus.PublishAsync(new PlanFileChangedEvent(id, filePath));
}

/*
 * Immutable event records for task creation, update, deletion and file changes, each carrying the
 * task's Guid id.
 */
using Cerberus.Core.Tasks;

namespace Cerberus.Core.Tasks.Events;

public sealed record TaskCreatedEvent(Guid TaskId, string Title, TaskPriority Priority);

public sealed record TaskUpdatedEvent(Guid TaskId, string Title, TaskStatus OldStatus, TaskStatus NewStatus);

public sealed record TaskDeletedEvent(Guid TaskId);

public sealed record TaskFileChangedEvent(Guid TaskId, string FilePath);

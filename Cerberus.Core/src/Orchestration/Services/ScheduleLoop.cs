using System;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;

namespace Cerberus.Core.Orchestration.Services;

/// <summary>
/// Base for the events the scheduling loop reacts to; it is abstract, so only the derived records
/// are sent.
/// </summary>
internal abstract record LoopEvent;

internal sealed record ScheduleWork : LoopEvent;

internal sealed record Recover : LoopEvent;

internal sealed record AgentChanged(Guid AgentId, SessionState State) : LoopEvent;

/// <summary>
/// Both the old and new status are carried, so a handler can react to a specific change.
/// </summary>
internal sealed record TaskChanged(Guid TaskId, Cerberus.Core.Tasks.TaskStatus From, Cerberus.Core.Tasks.TaskStatus To) : LoopEvent;

/// <summary>
/// The agent finished its work and called finish_task. What lands is decided from what the branch
/// holds, so the tool carries nothing of the outcome beyond a note.
/// </summary>
internal sealed record Finished(Guid TaskId, string Summary) : LoopEvent;

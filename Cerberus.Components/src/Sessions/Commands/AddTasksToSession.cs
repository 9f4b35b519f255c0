/*
 * Carries only a session id; the record has no members beyond it.
 */
using Cerberus.Core.Tasks;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Sessions.Commands;

public sealed record AddTasksToSession(Guid SessionId);

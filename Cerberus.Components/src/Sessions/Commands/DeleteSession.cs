/*
 * Carries only a session id; the record has no members beyond it.
 */
using Cerberus.Core.Sessions;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Sessions.Commands;

public sealed record DeleteSession(Guid SessionId);

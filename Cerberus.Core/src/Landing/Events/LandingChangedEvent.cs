/*
 * Immutable event carrying the session and project identifiers that a landing change concerns.
 */
namespace Cerberus.Core.Landing.Events;

public sealed record LandingChangedEvent(Guid SessionId, Guid ProjectId);

namespace Cerberus.Components.Sessions.Commands;

using Cerberus.Core.Landing;

/// <summary>Begin the landing flow for a session — the caller picks the method.</summary>
public sealed record LandSession(Guid SessionId, Guid ProjectId, LandingMethod Method);

namespace Cerberus.Components.Sessions.Commands;

/// <summary>Brings up the sidecar repo-server for a session.</summary>
public sealed record StartSession(Guid SessionId);

namespace Cerberus.Components.Sessions.Commands;

/// <summary>Land every repo in <paramref name="SessionId"/>.</summary>
public sealed record LandSessionRepos(Guid SessionId);

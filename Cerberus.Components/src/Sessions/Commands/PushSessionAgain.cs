namespace Cerberus.Components.Sessions.Commands;

/// <summary>
/// Re-push (or first-push) every repo in <paramref name="SessionId"/> onto the session's
/// per-project feature branch on origin. Used after a push failure interrupted the
/// landing flow, or to publish the working set ahead of opening a PR.
/// </summary>
public sealed record PushSessionAgain(Guid SessionId, Guid ProjectId);

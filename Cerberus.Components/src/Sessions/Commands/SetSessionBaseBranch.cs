namespace Cerberus.Components.Sessions.Commands;

/// <summary>
/// Replace the session's base branch. One branch name applies to every repo in
/// the session (sub-projects push to the parent's remote anyway).
/// </summary>
public sealed record SetSessionBaseBranch(Guid SessionId, Guid ProjectId, string BaseBranch);

namespace Cerberus.Core.Runs.Inbox;

/// <summary>
/// Answer to one request.
///
/// Acceptance rather than completion: the request asked for a run to be started, and the answer
/// confirms it was.
/// </summary>
public sealed record DispatchResult(
    bool Accepted,
    Guid? RunId,
    string? RunName,
    string? WorkspaceName,
    string? Error);

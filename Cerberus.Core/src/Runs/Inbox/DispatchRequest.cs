using System.Text.Json;

namespace Cerberus.Core.Runs.Inbox;

/// <summary>
/// One pending request to create and dispatch a run, queued in the run inbox.
/// </summary>
public sealed record DispatchRequest(
    int Version,
    Guid Id,
    Guid WorkspaceId,
    string RepoPath,
    string Instruction,
    string BaseBranch,
    string Model,
    string Effort,
    bool Plan,
    DateTime CreatedAt)
{
    /// <summary>
    /// Version in a queued request is compared against this; raise it whenever the record's fields
    /// change shape.
    /// </summary>
    public const int CurrentVersion = 1;
}

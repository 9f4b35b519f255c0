/*
 * Result records pairing a prepare or land outcome with an optional error and, for prepare, the
 * conflicted and untracked file lists.
 */
using Cerberus.Core.Persistence;
using Cerberus.Core.Worktrees;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Orchestration;

// Result types

public sealed record PrepareResult(
    PrepareOutcome Outcome,
    IReadOnlyList<string> ConflictedFiles,
    string? Error = null,
    IReadOnlyList<string>? Untracked = null)
{
    /// <summary>
    /// A null or omitted Untracked argument becomes an empty array, so readers never need a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Untracked { get; init; } = Untracked ?? Array.Empty<string>();
}

public sealed record LandResult(
    LandOutcome Outcome,
    string? Error = null);

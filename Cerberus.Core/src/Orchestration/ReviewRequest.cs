using System.Collections.Generic;
using Cerberus.Core.Tasks;

namespace Cerberus.Core.Orchestration;

/// <summary>
/// What the review needs to look at one task's change.
/// </summary>
/// <param name="Task">Whose change this is.</param>
/// <param name="WorktreePath">The directory holding the change.</param>
/// <param name="SessionBranch">What the change lands onto.</param>
/// <param name="PassedChecks">Check names whose output is attached to the prompt, so a review already knows what the build said.</param>
public sealed record ReviewRequest(
    CerberusTask Task,
    string WorktreePath,
    string SessionBranch,
    IReadOnlyList<string> PassedChecks);

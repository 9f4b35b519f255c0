namespace Cerberus.Core.Runs;

using System;
using Mythetech.Agents.Models;

/// <summary>
/// Everything the launcher needs to start a run.
/// <para/>
/// <see cref="BaseBranch"/> overrides the project's default branch for this
/// run alone.
/// <para/>
/// <see cref="Model"/> and <see cref="Effort"/> are this run's alone: they
/// answer which model it uses and how hard it thinks.
/// </summary>
public sealed record RunRequest(
    Guid ProjectId,
    string Instruction,
    string? BaseBranch = null,
    AgentModel? Model = null,
    AgentEffort? Effort = null);

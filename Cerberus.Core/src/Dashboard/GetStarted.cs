using Cerberus.Core.Workspaces;

namespace Cerberus.Core.Dashboard;

/// <summary>What to do on a fresh install for an empty dashboard — naming the next useful action.</summary>
public sealed record GetStarted(
    Guid? DraftPlanId,
    string? DraftPlanTitle,
    bool? ClaudeReady,
    IReadOnlyList<WorkspaceProject> ReposWithoutChecks,
    bool ReviewFinishedTasks);

using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;
using Cerberus.Core.Workspaces;

namespace Cerberus.Core.Dashboard;

/// <summary>
/// Everything <see cref="DashboardProjection"/> needs, captured at one instant. Taking it
/// whole keeps the projection a pure function — tests build one of these rather than
/// standing up three services.
/// </summary>
public sealed record DashboardInput(
    IReadOnlyList<CerberusTask> Tasks,
    IReadOnlyList<TaskStatusChange> History,
    IReadOnlyList<Session> Sessions,
    IReadOnlyList<AgentSession> Agents,
    IReadOnlyList<CerberusPlan> Plans,
    IReadOnlyList<WorkspaceProject> Repos,
    IReadOnlyList<RepoCheck> Checks,
    bool? ClaudeReady,
    bool ReviewFinishedTasks);

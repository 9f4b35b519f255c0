namespace Cerberus.Core.Runs;

using Cerberus.Core.Landing;
using Cerberus.Core.Tasks;
using Cerberus.Core.Sessions;
using Cerberus.Core.Workspaces;

/// <summary>
/// One run as listed and shown — the session, its task, its agent, the repo it
/// worked, the status a person cares about, and what it cost — so every surface
/// works from the same row.  <see cref="Run"/> is the session.
/// </summary>
/// <param name="Repo">The workspace repository the run worked, or null.</param>
/// <param name="CostUsd">What the run cost, in US dollars.</param>
public sealed record RunSummary(
    Session Run,
    CerberusTask? Task,
    AgentSession? Agent,
    WorkspaceProject? Repo,
    RunStatus Status,
    double CostUsd)
{
    /// <summary>How the run's work lands — the landing of the repository its
    /// task targets.</summary>
    public SessionLanding? Landing => Run.RepoFor(Task?.TargetProjectId)?.Landing;
}

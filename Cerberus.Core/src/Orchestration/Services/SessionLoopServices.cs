/*
 * Groups the fourteen dependencies of the orchestrator and its session loops into one value, so
 * they can be passed around together.
 */
using Cerberus.Core.Agents;
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;
using Cerberus.Core.Worktrees;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Orchestration.Services;

/// <summary>
/// Positional record properties are init-only, so one instance can be shared by every loop without
/// any loop swapping out a dependency.
/// </summary>
internal sealed record SessionLoopServices(
    ISessionManager Sessions,
    ISessionService Agents,
    IAgentCapacity Capacity,
    IAgentRuntime Runtime,
    ITaskService Tasks,
    IWorktreeService Worktrees,
    ISessionBranches Branches,
    ICheckRunner Checks,
    ICheckService CheckService,
    IPlanService Plans,
    ITaskReviewer Reviewer,
    ISettingsProvider Settings,
    IMessageBus Bus,
    ILogger Logger);

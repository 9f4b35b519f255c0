/*
 * Kinds of next step the dashboard can suggest, from approvals to draft plans.
 */
namespace Cerberus.Core.Dashboard;

public enum NextStepKind
{
    Approval = 0,
    Question = 1,
    AgentError = 2,
    BlockedTask = 3,
    ReadyToLand = 4,
    ReadyTasks = 5,
    PlanWithoutTasks = 6,
    DraftPlan = 7,
}

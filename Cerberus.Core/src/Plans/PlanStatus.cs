/*
 * The values a plan's status can take, listed from Draft to Completed.
 */
namespace Cerberus.Core.Plans;

public enum PlanStatus
{
    Draft,
    Planning,
    Finalized,
    InProgress,
    Completed,
}

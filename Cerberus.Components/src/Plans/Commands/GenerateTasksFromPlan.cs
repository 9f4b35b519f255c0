namespace Cerberus.Components.Plans.Commands;

/// <summary>
/// Asks the current document's editor (a plan's) to run its "generate tasks
/// from this plan" action.
/// </summary>
public sealed record GenerateTasksFromPlan;

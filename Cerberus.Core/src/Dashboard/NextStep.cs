namespace Cerberus.Core.Dashboard;

/// <summary>One actionable lane on the dashboard's next-step strip.</summary>
public sealed record NextStep(
    NextStepKind Kind,
    int Count,
    string Title,
    string Detail,
    Guid? SessionId = null,
    Guid? AgentId = null,
    Guid? PlanId = null,
    bool InRun = false)
{
    /// <summary>
    /// Whether this step is waiting on the user (as opposed to the agent).
    /// Derived from the kind rather than stored.
    /// </summary>
    public bool NeedsYou => Kind <= NextStepKind.ReadyToLand;
}

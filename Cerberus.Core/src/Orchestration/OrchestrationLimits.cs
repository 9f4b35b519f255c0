namespace Cerberus.Core.Orchestration;

public static class OrchestrationLimits
{
    /// <summary>
    /// Review rounds a round of work is allowed. Without a cap, a reviewer that keeps
    /// finding something again keeps someone's subscription busy indefinitely while the
    /// task never completes.
    /// </summary>
    public const int MaxRounds = 2;
}

/*
 * Record of how a session landed: the method, the target, when it landed and was pushed, which
 * items were cleaned or kept, and totals of tasks, cost and active time.
 */
namespace Cerberus.Core.Landing;

public sealed class SessionLanding
{
    public LandingMethod Method { get; set; }
    public string LandedTo { get; set; } = string.Empty;
    public DateTime LandedAt { get; set; }
    public DateTime? PushedAt { get; set; }

    public List<string> Cleaned { get; set; } = new();
    public List<string> Kept { get; set; } = new();

    public SessionTotals Totals { get; set; } = new();
}

public sealed class SessionTotals
{
    public int TasksLanded { get; set; }
    public int TasksDropped { get; set; }
    public double CostUsd { get; set; }
    public double ActiveSeconds { get; set; }

    /// <summary>
    /// Adds each field across all parts into a new instance; an empty sequence gives all zeros, and
    /// the inputs are left unchanged.
    /// </summary>
    public static SessionTotals Sum(IEnumerable<SessionTotals> totals)
    {
        var sum = new SessionTotals();

        foreach (var part in totals)
        {
            sum.TasksLanded += part.TasksLanded;
            sum.TasksDropped += part.TasksDropped;
            sum.CostUsd += part.CostUsd;
            sum.ActiveSeconds += part.ActiveSeconds;
        }

        return sum;
    }
}

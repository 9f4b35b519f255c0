using Cerberus.Core.Plans;
using MudBlazor;

namespace Cerberus.Components.Plans;

/// <summary>
/// The status tone the plans surface shares, so one plan reads as one colour wherever
/// it appears.
/// </summary>
public static class PlanStatusColor
{
    /// <summary>
    /// Any status not listed, including one added later, falls back to Default instead of throwing.
    /// </summary>
    public static Color For(PlanStatus status) => status switch
    {
        PlanStatus.Draft => Color.Default,
        PlanStatus.Finalized => Color.Primary,
        PlanStatus.InProgress => Color.Info,
        PlanStatus.Completed => Color.Success,
        _ => Color.Default
    };
}

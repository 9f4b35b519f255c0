namespace Cerberus.Components.Plans;

/// <summary>
/// The route names of the plans surface's views.
/// </summary>
public static class PlanRoutes
{
    /// <summary>The list view.</summary>
    public const string List = "/plans";

    /// <summary>The drafting view, for a new plan.</summary>
    public const string New = "/plans/new";

    /// <summary>The detail view, for one plan by id.</summary>
    public static string For(Guid planId) => $"/plans/{planId}";
}

using Cerberus.Components.Theme;
using Cerberus.Core.Dashboard;
using MudBlazor;

namespace Cerberus.Components.Dashboard;

/// <summary>
/// How each kind of next step is drawn and what it offers to do.
///
/// Lives in Components rather than on the kinds themselves: an icon name and a
/// MudBlazor colour are presentation decisions, and putting them in Core would
/// give a headless library a dependency on the UI toolkit.
/// </summary>
public static class NextStepPresentation
{
    /// <summary>
    /// Used both as the fallback action and whenever a step covers more than one item.
    /// </summary>
    private const string View = "View";

    // A row names its action for a single item; with more than one it only
    // offers to view them.

    /// <summary>The icon, colour and action label for a step.</summary>
    public static (string Icon, Color Color, string Action) For(NextStep step) => step.Kind switch
    {
        NextStepKind.Approval => (CerberusIcons.Warning, Color.Warning, One(step, "Review")),
        NextStepKind.Question => (CerberusIcons.Question, Color.Warning, One(step, "Answer")),
        NextStepKind.AgentError => (CerberusIcons.Error, Color.Error, One(step, "Open Agent")),
        NextStepKind.BlockedTask => (CerberusIcons.Error, Color.Error, step.AgentId is { } ? One(step, "Open Agent") : View),
        NextStepKind.ReadyToLand => (CerberusIcons.Land, Color.Info, One(step, "Land")),
        NextStepKind.ReadyTasks => (CerberusIcons.Task, Color.Default, "New Session"),
        NextStepKind.PlanWithoutTasks => (CerberusIcons.Plan, Color.Default, One(step, "Open Plan")),
        NextStepKind.DraftPlan => (CerberusIcons.Plan, Color.Default, One(step, "Resume Planning")),
        _ => (CerberusIcons.Info, Color.Default, View),
    };

    /// <summary>
    /// A count of zero also falls back to View, not only counts above one.
    /// </summary>
    private static string One(NextStep step, string action) => step.Count == 1 ? action : View;
}

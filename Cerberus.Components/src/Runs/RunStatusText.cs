/*
 * Turns each RunStatus into the label, icon and MudBlazor color shown for a run, and decides
 * whether a run still counts as active. The three mappings group statuses independently, so two
 * statuses can share an icon yet differ in color, such as Paused and WaitingForSlot.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Runs;
using MudBlazor;

namespace Cerberus.Components.Runs;

/// <summary>How a run's status reads to the person running the work.</summary>
public static class RunStatusText
{
    /// <summary>
    /// Statuses not listed fall back to the enum member's name rather than throwing, so a new
    /// status still shows something.
    /// </summary>
    public static string Label(RunStatus status) => status switch
    {
        RunStatus.WaitingForSlot       => "Waiting for a slot",
        RunStatus.Starting     => "Starting",
        RunStatus.Working      => "Working",
        RunStatus.NeedsYou   => "Needs you",
        RunStatus.Checking     => "Checking",
        RunStatus.ReadyToReview    => "Ready to review",
        RunStatus.NeedsPlanning => "Needs planning",
        RunStatus.Blocked      => "Blocked",
        RunStatus.Paused       => "Paused",
        RunStatus.Landed       => "Landed",
        RunStatus.ChangesNotPushed => "Changes not pushed",
        RunStatus.Promoted     => "Promoted",
        _                      => status.ToString()
    };

    /// <summary>
    /// Anything not matched above, which includes Landed and Promoted, gets the landed icon.
    /// </summary>
    public static string Icon(RunStatus status) => status switch
    {
        RunStatus.WaitingForSlot or RunStatus.Paused      => CerberusIcons.RunWaiting,
        RunStatus.Starting or RunStatus.Working or RunStatus.Checking => CerberusIcons.RunWorking,
        RunStatus.NeedsYou or RunStatus.NeedsPlanning => CerberusIcons.RunNeedsYou,
        RunStatus.ReadyToReview or RunStatus.ChangesNotPushed => CerberusIcons.RunReady,
        RunStatus.Blocked                          => CerberusIcons.RunBlocked,
        _                                          => CerberusIcons.RunLanded
    };

    /// <summary>
    /// MudBlazor.Color is written out in full because this method's own name Color would otherwise
    /// be taken as the type; unmatched statuses such as WaitingForSlot get Default.
    /// </summary>
    public static Color Color(RunStatus status) => status switch
    {
        RunStatus.Starting or RunStatus.Working or RunStatus.Checking => MudBlazor.Color.Success,
        RunStatus.NeedsYou or RunStatus.NeedsPlanning or RunStatus.Paused or RunStatus.ChangesNotPushed => MudBlazor.Color.Warning,
        RunStatus.ReadyToReview                       => MudBlazor.Color.Info,
        RunStatus.Blocked                         => MudBlazor.Color.Error,
        RunStatus.Landed or RunStatus.Promoted                  => MudBlazor.Color.Primary,
        _                                         => MudBlazor.Color.Default
    };

    /// <summary>
    /// Only Landed and Promoted count as finished; Blocked, Paused and every other status stay
    /// active.
    /// </summary>
    public static bool IsActive(RunStatus status) =>
        status is not (RunStatus.Landed or RunStatus.Promoted);
}

/*
 * Holds the parameters of a page header component and provides a back action that navigates to
 * BackRoute through the injected NavigationManager.
 */
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shared;

public partial class CerberusPageHeader
{
    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public string? Icon { get; set; }

    [Parameter]
    public int? Count { get; set; }

    /// <summary>A route to navigate to; when set the back arrow renders.</summary>
    [Parameter]
    public string? BackRoute { get; set; }

    /// <summary>
    /// Falls back to "Back" when the caller passes no tooltip text.
    /// </summary>
    [Parameter]
    public string BackTooltip { get; set; } = "Back";

    [Parameter]
    public RenderFragment? Actions { get; set; }

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    private void NavigateBack()
    {
        // Returns without navigating when BackRoute is null, so invoking this without a route does
        // nothing.
        if (BackRoute is not null)
        {
            NavigationManager.NavigateTo(BackRoute);
        }
    }
}

using Cerberus.Core.Plans;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Plans;

/// <summary>
/// Compact list item for displaying a plan.
/// </summary>
public partial class PlanListItem : ComponentBase
{
    [Parameter, EditorRequired]
    public CerberusPlan Plan { get; set; } = null!;

    [Parameter]
    public EventCallback<CerberusPlan> OnSelected { get; set; }

    /// <summary>
    /// Passes the current Plan so the parent knows which entry was clicked; an unbound OnSelected
    /// does nothing.
    /// </summary>
    private async Task OnSelectAsync()
    {
        await OnSelected.InvokeAsync(Plan);
    }
}

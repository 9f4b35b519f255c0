using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shell;

public partial class DrawerCollapseButton : ComponentBase
{
    /// <summary>Whether the drawer is currently open (expanded).</summary>
    [Parameter] public bool IsOpen { get; set; }

    /// <summary>Raised when the user toggles the drawer.</summary>
    [Parameter] public EventCallback OnToggle { get; set; }
}

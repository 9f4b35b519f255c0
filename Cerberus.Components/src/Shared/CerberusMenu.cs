using MudBlazor;

namespace Cerberus.Components.Shared;

/// <summary>
/// Cerberus-wide default for MudMenu: compact spacing.
/// Use as the root menu element: &lt;CerberusMenu&gt;...&lt;/CerberusMenu&gt;
/// </summary>
public class CerberusMenu : MudMenu
{
    public CerberusMenu()
    {
        // Set in the constructor so they act as defaults that markup parameters can still
        // override.
        Dense = true;
        ListClass = "pa-1";
    }
}

using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shell;

public partial class CerberusStatusBar : ComponentBase
{
    /// <summary>Count of active sessions to display.</summary>
    [Parameter] public int SessionCount { get; set; }

    /// <summary>Count of tasks to display.</summary>
    [Parameter] public int TaskCount { get; set; }

    /// <summary>Name of the current workspace; null when none is open.</summary>
    [Parameter] public string? WorkspaceName { get; set; }

    /// <summary>Whether a workspace is currently open.</summary>
    [Parameter] public bool HasOpenWorkspace { get; set; }
}

using Cerberus.Core.Sessions;
using MudBlazor;

namespace Cerberus.Components.Agents;

/// <summary>Thin status-rail colour mapping for focused workspace cards.</summary>
public static class AgentStateColor
{
    /// <summary>
    /// Idle maps to Error so an agent blocked on the user stands out; unlisted states fall back
    /// to Default.
    /// </summary>
    public static Color For(SessionState state) => state switch
    {
        SessionState.Running => Color.Info,
        SessionState.Completed => Color.Success,
        SessionState.Idle => Color.Error,
        _ => Color.Default,
    };
}

/*
 * Code-behind for a page that shows one agent's session. Each time parameters arrive, it looks the
 * session up through the injected session service using AgentId and keeps the result in _agent for
 * rendering.
 */
using Cerberus.Components.Agents;
using Cerberus.Components.Theme;
using Cerberus.Core.Sessions;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using MudBlazor;

namespace Cerberus.Components.Pages;

public partial class AgentDetail : ComponentBase
{
    private AgentSession? _agent;

    [Parameter]
    public Guid SessionId { get; set; }

    [Parameter]
    public Guid AgentId { get; set; }

    [Inject]
    private ISessionService SessionService { get; set; } = null!;

    /// <summary>
    /// Blazor calls this on first render and again whenever the parent passes new parameters, so
    /// moving between agents reloads the record.
    /// </summary>
    protected override void OnParametersSet() => Refresh();

    private void Refresh() => _agent = SessionService.GetSession(AgentId);
}

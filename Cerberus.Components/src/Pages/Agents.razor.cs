/*
 * Shows live agents from every session as a grid of panes plus an overflow strip of waiting
 * agents, all recomputed by Rebuild. Rebuild joins session names from SessionManager with agents
 * from SessionService and reads the grid size from general settings. It runs again when the
 * session filter changes, when an agent is swapped in, when a highlight arrives, and when any of
 * four agent events is consumed. Highlights come through the shared AgentHighlightState: one
 * already pending is taken during initialization, and later ones arrive through an event that is
 * subscribed in OnInitialized and removed in DisposeAsync.
 */
using Cerberus.Components.Agents;
using Cerberus.Components.Theme;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Settings;
using Mythetech.Agents.Components;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Cerberus.Components.Pages;

/// <summary>Agents surface: every running agent across sessions as a grid of panes.</summary>
[Route("/agents")]
public partial class Agents : ComponentConsumer<AgentStateChangedEvent, AgentSessionCreatedEvent, AgentAttentionEvent, AgentAttentionClearedEvent>, IAsyncDisposable
{
    private const string NoSessionName = "No session";
    private const int DefaultMaxVisibleAgents = 6;

    [Inject]
    private ISessionManager SessionManager { get; set; } = null!;

    [Inject]
    private ISessionService SessionService { get; set; } = null!;

    [Inject]
    private ISettingsProvider SettingsProvider { get; set; } = null!;

    [Inject]
    private AgentHighlightState HighlightState { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    private IReadOnlyList<AgentSession> _visible = [];
    private IReadOnlyList<AgentSession> _waiting = [];
    private IReadOnlyList<(Guid Id, string Name)> _sessionOptions = [];
    private Guid? _sessionFilter;
    private Guid? _swappedIn;
    private int _shownCount;
    private Guid? _highlightAgentId;
    private int _highlightSequence;

    protected override void OnInitialized()
    {
        base.OnInitialized();
        Rebuild();

        if (HighlightState.TryTake(out var agentId, out var sequence))
        {
            ApplyHighlight(agentId, sequence);
        }

        HighlightState.HighlightRequested += OnHighlightRequested;
    }

    /// <summary>Re-derives the tiles, session filter, and overflow strip from the live agent list.</summary>
    private void Rebuild()
    {
        var sessions = SessionManager.GetSessions();
        // Session ids must be unique here, since ToDictionary throws on a duplicate key.
        var names = sessions.ToDictionary(session => session.Id, session => session.Name);
        // Agents whose session id is unknown sort under "No session". Agents with the same name
        // are ordered by start time.
        var live = SessionService.GetSessions()
            .Where(agent => agent.State.IsLive())
            .OrderBy(agent => names.GetValueOrDefault(agent.SessionId, NoSessionName), StringComparer.OrdinalIgnoreCase)
            .ThenBy(agent => agent.StartedAt)
            .ToList();

        // Only agents with a known session add a filter option. Distinct merges repeated sessions
        // because tuples compare by value.
        _sessionOptions = live
            .Where(agent => names.ContainsKey(agent.SessionId))
            .Select(agent => (Id: agent.SessionId, Name: names[agent.SessionId]))
            .Distinct()
            .OrderBy(option => option.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A filter on a session that no longer has live agents is dropped, so the grid falls back
        // to all sessions.
        if (_sessionFilter is { } filter && _sessionOptions.All(option => option.Id != filter))
        {
            _sessionFilter = null;
        }

        var filtered = live
            .Where(agent => _sessionFilter is not { } sessionId || agent.SessionId == sessionId)
            .ToList();
        _shownCount = filtered.Count;

        // The grid always has at least one pane, which keeps maxVisible - 1 from going negative
        // below. A setting of 0 gives 1, and missing settings give 6.
        var maxVisible = Math.Max(1, SettingsProvider.GetSettings<GeneralSettings>()?.MaxVisibleAgents ?? DefaultMaxVisibleAgents);

        if (_swappedIn is { } swappedId)
        {
            var swappedIndex = filtered.FindIndex(agent => agent.Id == swappedId);

            // The swap is cleared once the agent is no longer live, or once it already falls
            // within the first maxVisible filtered agents and is shown anyway. A live agent hidden
            // by the filter keeps its swap, and it returns when the filter includes it again.
            if (!live.Any(agent => agent.Id == swappedId) || (swappedIndex >= 0 && swappedIndex < maxVisible))
            {
                _swappedIn = null;
            }
        }

        var swapped = filtered.FirstOrDefault(agent => agent.Id == _swappedIn);

        if (swapped is null)
        {
            _visible = filtered.Take(maxVisible).ToList();
            _waiting = filtered.Skip(maxVisible).ToList();
            return;
        }

        var others = filtered.Where(agent => agent.Id != swapped.Id).ToList();

        // The swapped agent takes the last pane. With a maximum of 6 and the swapped agent at
        // index 8 of 10, the grid shows the first 5 other agents plus it, and the remaining 4
        // wait.
        _visible = others.Take(maxVisible - 1).Append(swapped).ToList();
        _waiting = others.Skip(maxVisible - 1).ToList();
    }

    /// <summary>Focuses the clicked waiting agent by swapping it into the grid.</summary>
    private void SwapIn(Guid agentId)
    {
        _swappedIn = agentId;
        Rebuild();
    }

    private void OnHighlightRequested()
    {
        // Nothing is pending, so nothing changes.
        if (!HighlightState.TryTake(out var agentId, out var sequence))
        {
            return;
        }

        ApplyHighlight(agentId, sequence);
        // Re-rendering is requested explicitly because this runs from an external event rather
        // than from a UI handler.
        StateHasChanged();
    }

    private void ApplyHighlight(Guid agentId, int sequence)
    {
        // The highlighted agent is also swapped in so that it is guaranteed a pane.
        _swappedIn = agentId;
        _highlightAgentId = agentId;
        _highlightSequence = sequence;
        Rebuild();
    }

    private string? HighlightClass(AgentSession agent)
    {
        if (agent.Id != _highlightAgentId)
        {
            return null;
        }

        // Consecutive highlights of the same agent alternate between two class names, so the
        // rendered class changes on every request.
        return _highlightSequence % 2 == 0 ? "agents-pane-highlight-even" : "agents-pane-highlight-odd";
    }

    private void SessionFilterChanged(Guid? sessionId)
    {
        _sessionFilter = sessionId;
        Rebuild();
    }

    private void GoToSessions() => NavigationManager.NavigateTo("/sessions");

    private Task RebuildAndRender()
    {
        Rebuild();
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every agent event re-derives the whole view rather than patching it.
    /// </summary>
    protected override Task Consume(AgentStateChangedEvent message, CancellationToken cancellationToken = default) => RebuildAndRender();

    protected override Task Consume(AgentSessionCreatedEvent message, CancellationToken cancellationToken = default) => RebuildAndRender();

    protected override Task Consume(AgentAttentionEvent message, CancellationToken cancellationToken = default) => RebuildAndRender();

    protected override Task Consume(AgentAttentionClearedEvent message, CancellationToken cancellationToken = default) => RebuildAndRender();

    public async ValueTask DisposeAsync()
    {
        // Unsubscribing keeps the shared highlight state from calling into a disposed component.
        HighlightState.HighlightRequested -= OnHighlightRequested;
        await base.DisposeAsync();
    }
}

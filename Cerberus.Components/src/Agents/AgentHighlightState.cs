using System;

namespace Cerberus.Components.Agents;

/// <summary>
/// Transient UI request to make one card entrance visible after a route change.
/// </summary>
public sealed class AgentHighlightState
{
    private Guid? _agentId;
    private int _sequence;
    private bool _pending;

    public event Action? HighlightRequested;

    public void Highlight(Guid agentId)
    {
        _agentId = agentId;
        // The sequence rises on every request, so two highlights of the same agent can still be
        // told apart.
        _sequence++;
        _pending = true;
        HighlightRequested?.Invoke();
    }

    /// <summary>
    /// Consumes a pending request at most once; later calls return false until Highlight is called
    /// again.
    /// </summary>
    public bool TryTake(out Guid agentId, out int sequence)
    {
        if (_pending && _agentId is { } id)
        {
            agentId = id;
            sequence = _sequence;
            _pending = false;
            return true;
        }

        agentId = default;
        sequence = 0;
        return false;
    }
}

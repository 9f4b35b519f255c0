using System.Diagnostics;
using Cerberus.Core.Diagnostics;
using Cerberus.Core.Sessions;

namespace Cerberus.Core.Agents.Services;

/// <summary>
/// The span covering one exchange with an agent. It opens when the user sends and closes when the
/// agent next waits. The outcome lives here, because only the turn can say what it was.
/// </summary>
/// <remarks>
/// <para>
/// One at a time. A send while a turn is open tells it the user spoke, rather than opening a
/// sibling - the user's question and the agent's answer are a single journey.
/// </para>
/// <para>
/// Costs are the difference between entry and exit rather than one SDK event, because the SDK
/// reports its running total on every result and summing those would double-count. Approvals are
/// counted here rather than reconstructed from the conversation.
/// </para>
/// </remarks>
internal sealed class AgentTurn
{
    public const string UnclassifiedError = "The agent reported an error.";

    /// <summary>
    /// Carries our own sentence. For these the message IS the outcome - the agent spoke and broke
    /// rather than replying - so nothing else in it would reach the trace.
    /// </summary>
    private static readonly string[] ComposedErrorPrefixes =
    [
        "Claude exited with code ",
        "Could not send the message: ",
    ];

    /// <summary>
    /// Guards every field below; the tool-approval, interrupt and end paths can arrive on different
    /// threads from the one that began the turn.
    /// </summary>
    private readonly Lock _lock = new();
    private Activity? _activity;
    private double _baselineCostUsd;
    private int _approvals;
    private bool _interrupted;

    public Activity? Current
    {
        get
        {
            using var _ = _lock.EnterScope();
            return _activity;
        }
    }

    /// <summary>
    /// Opens a turn, or, while one is open, records that the user spoke into it. The baseline and
    /// counters reset only when a new span starts.
    /// </summary>
    public void Begin(AgentSession agent)
    {
        using var _ = _lock.EnterScope();
        if (_activity is not null)
        {
            _activity.AddEvent(new ActivityEvent("user.message"));
            return;
        }

        _activity = StartRoot();
        // Null when nothing listens to the telemetry source; every later call then finds no span
        // and does nothing.
        if (_activity is null)
        {
            return;
        }
        // Taken at entry so the turn's cost is the exit total minus this. A running total of 1.20
        // at entry and 1.45 at exit gives a cost of 0.25.
        _baselineCostUsd = agent.TotalCostUsd;
        _approvals = 0;
        _interrupted = false;

        _activity.SetTag("cerberus.agent.id", agent.Id.ToString());
        _activity.SetTag("cerberus.session.id", agent.SessionId.ToString());
        if (agent.AssignedTaskId is { } task)
        {
            _activity.SetTag("cerberus.task.id", task.ToString());
        }
        _activity.SetTag("cerberus.agent.model", agent.ModelId);
        _activity.SetTag("cerberus.agent.provider", agent.Provider.ToString());
        _activity.SetTag("cerberus.agent.permission_mode", agent.PermissionMode.ToString());
    }

    public void ApprovalRequested(string toolName)
    {
        using var _ = _lock.EnterScope();
        if (_activity is null)
        {
            return;
        }
        _approvals++;
        _activity.AddEvent(new ActivityEvent(
            "approval.requested",
            tags: new ActivityTagsCollection { ["tool.name"] = toolName }));
    }

    public void ApprovalResolved()
    {
        using var _ = _lock.EnterScope();
        _activity?.AddEvent(new ActivityEvent("approval.resolved"));
    }

    /// <summary>
    /// Only flags the open turn; the span stays open until the agent next waits, and EndIdle then
    /// reports it as interrupted.
    /// </summary>
    public void MarkInterrupted()
    {
        using var _ = _lock.EnterScope();
        if (_activity is not null)
        {
            _interrupted = true;
        }
    }

    /// <summary>
    /// The agent went idle: the turn ends with an Ok status, as interrupted if the user cut it
    /// short and as completed otherwise.
    /// </summary>
    public void EndIdle(AgentSession agent)
    {
        using var _ = _lock.EnterScope();
        EndLocked(agent, _interrupted ? AgentTurnOutcome.Interrupted : AgentTurnOutcome.Completed,
            ActivityStatusCode.Ok, description: null);
    }

    /// <summary>
    /// For endings the caller classifies, such as an error or a stop; the outcome should be one of
    /// the AgentTurnOutcome values.
    /// </summary>
    public void End(AgentSession agent, string outcome, ActivityStatusCode status = ActivityStatusCode.Ok, string? description = null)
    {
        using var _ = _lock.EnterScope();
        EndLocked(agent, outcome, status, description);
    }

    /// <summary>
    /// Which error sentences this class OWNS - the ones composed from CLI text rather than
    /// replaying it - and the description for every other error. Every error leaves the app, so
    /// the description takes the allowlist: an exception message the CLI echoed would put the
    /// user's project path or prompt in a span attribute they cannot see. Pure, and holding the
    /// decision out of <see cref="ClaudeCodeAgentRuntime"/> is what keeps it testable.
    /// </summary>
    public static string ErrorDescription(string message) =>
        ComposedErrorPrefixes.Any(message.StartsWith)
            ? message
            : UnclassifiedError;

    private void EndLocked(AgentSession agent, string outcome, ActivityStatusCode status, string? description)
    {
        // Calling this with no open turn does nothing, so a second end for the same turn is
        // harmless.
        if (_activity is not { } activity)
        {
            return;
        }

        activity.SetTag("cerberus.turn.outcome", outcome);
        activity.SetTag("cerberus.turn.cost_usd", agent.TotalCostUsd - _baselineCostUsd);
        activity.SetTag("cerberus.turn.approvals", _approvals);
        activity.SetStatus(status, description);
        activity.Stop();
        // Cleared so the next Begin opens a fresh root span rather than adding to this one.
        _activity = null;
    }

    /// <summary>
    /// Roots the span even when the app's own receive span is still live. Otherwise every later
    /// turn on a session nests under the first one, and the tree reads as one impossibly long turn.
    /// </summary>
    private static Activity? StartRoot()
    {
        var current = Activity.Current;
        // Cleared so StartActivity finds no ambient parent; the finally puts the caller's context
        // back even if starting throws.
        Activity.Current = null;
        try
        {
            return CerberusTelemetry.Agents.StartActivity(
                "agent.turn", ActivityKind.Internal);
        }
        finally
        {
            Activity.Current = current;
        }
    }
}

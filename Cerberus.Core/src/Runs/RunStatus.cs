namespace Cerberus.Core.Runs;

/// <summary>
/// A run's standing in one word.
///
/// This derives from the session rather than being stored beside it: the two could
/// otherwise disagree about whether a run finished, and the page and its changes
/// count would end up asking different questions of the same work.
/// </summary>
public enum RunStatus
{
    /// <summary>Dispatched, but the concurrency ceiling is full.</summary>
    WaitingForSlot,

    /// <summary>Slot granted; the workspace is being created and the agent configured.</summary>
    Starting,

    /// <summary>The agent is running and nothing is being asked of anyone.</summary>
    Working,

    /// <summary>The agent raised an item of attention and is available for a
    /// conversation. Takes presentation over the current agent state.</summary>
    NeedsYou,

    /// <summary>The agent has finished; Cerberus is running project checks.
    /// Cyan, which marks the pipeline as native motion rather than agent output.</summary>
    Checking,

    /// <summary>Checks passed. Work either continues or is landed by hand.</summary>
    ReadyToReview,

    /// <summary>Cerberus sent the run back. Not the same as the work
    /// being unfinished — from here the run is its agent's, and the user's decision of
    /// whether it is attempted again is deliberately not part of this type.</summary>
    NeedsPlanning,

    /// <summary>Parked by the user.</summary>
    Blocked,

    /// <summary>Idle with no attention recorded — e.g. asleep after the app restarted.</summary>
    Paused,

    /// <summary>Every landing repository is on its base branch: nothing left to do.</summary>
    Landed,

    /// <summary>At least one repository landed and the rest did not — the partial case the spec
    /// calls out explicitly, because <c>Landed</c> would hide that work is still outside.</summary>
    ChangesNotPushed,

    /// <summary>Sent for planning. This run no longer drives its work — the plan's trigger does.</summary>
    Promoted,
}

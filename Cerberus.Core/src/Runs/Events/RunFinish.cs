namespace Cerberus.Core.Runs.Events;

/// <summary>
/// How a run finished.
/// </summary>
public enum RunFinish
{
    /// <summary>The work is done and checks passed. Review and landing are the user's next move.</summary>
    ReadyToReview,

    /// <summary>Cerberus sent the run back. An unknown value across the
    /// wire has to be ignorable rather than misread, so this is named from the first
    /// moment and later splits do not land as version breaks.</summary>
    NeedsPlanning,
}

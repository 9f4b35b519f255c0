namespace Cerberus.Core.Verify;

/// <summary>
/// What can happen to one run of a check. The distinction people ask about on their own check
/// — did this fail because <i>the repository</i> is broken, or because Cerberus stopped
/// waiting for it — is the whole point of keeping this open rather than a bool.
/// </summary>
public enum CheckOutcome
{
    /// <summary>Exited 0.</summary>
    Passed,

    /// <summary>Ran and exited non-zero: as far as anyone can tell, the repository is at fault.</summary>
    Failed,

    /// <summary>Cerberus stopped waiting — not the repository failing.</summary>
    Stopped,

    /// <summary>Never ran, so there is no history to speak of and nothing to persist.</summary>
    CouldNotStart,
}

namespace Cerberus.Components.Updates;

/// <summary>
/// Remembers whether a menu-driven check for updates is still in flight, so the failure
/// notification can attribute the shared <c>UpdateCheckFailed</c> event to this caller.
/// </summary>
public sealed class MenuUpdateCheckState
{
    private bool _inFlight;
    private bool _failed;
    
    /// <summary>
    /// Opens a check window, discarding any failure left over from an earlier check.
    /// </summary>
    public void BeginCheck()
    {
        _inFlight = true;
        _failed = false;
    }
    
    /// <summary>
    /// Records a failure during the current check. Returns false when no check is in
    /// flight, leaving the failure to notify on its own.
    /// </summary>
    public bool TryClaimFailure()
    {
        // Outside a check window the failure belongs to the background checker, so it is not
        // claimed here.
        if (!_inFlight)
        {
            return false;
        }
        
        _failed = true;
        return true;
    }
    
    /// <summary>
    /// Closes the check window and reports whether the current check failed.
    /// </summary>
    public bool EndCheck()
    {
        // Read before clearing, because both flags are reset so the next check starts from a
        // closed window.
        var failed = _failed;
        _inFlight = false;
        _failed = false;
        return failed;
    }
}

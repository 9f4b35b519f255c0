namespace Cerberus.Core.Sessions;

public static class SessionStateExtensions
{
    /// <summary>
    /// The process is up: Starting through Idle.
    /// </summary>
    public static bool IsLive(this SessionState state) => state <= SessionState.Idle;

    /// <summary>
    /// Likewise depends on the enum order up to Running.
    /// </summary>
    public static bool IsWorking(this SessionState state) => state <= SessionState.Running;
}

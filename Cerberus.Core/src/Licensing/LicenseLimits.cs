namespace Cerberus.Core.Licensing;

/// <summary>
/// Anonymous install tier, sized for a heavy solo build without making Starter into a
/// competitor-grade platform. The caps are arbitrary when they let someone be more
/// effective, so they are set generously and kept behind a Pro label until there is
/// validated usage behind them.
/// </summary>
public static class LicenseLimits
{
    /// <summary>Concurrent running sessions a community install may keep open. Hitting the
    /// ceiling queues the next start rather than failing it.</summary>
    public const int CommunityConcurrentAgents = 3;
}

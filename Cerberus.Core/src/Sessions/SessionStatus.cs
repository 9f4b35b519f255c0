namespace Cerberus.Core.Sessions;

/// <summary>
/// Where a session stands.
/// </summary>
public enum SessionStatus
{
    /// <summary>Just made. Nothing has started.</summary>
    Created,

    /// <summary>Has a live terminal.</summary>
    Running,

    /// <summary>The user stopped it.</summary>
    Paused,

    /// <summary>The work is done.</summary>
    Completed,

    /// <summary>Its changes are in a pull request — further work is not expected.</summary>
    Landed,

    /// <summary>Would not start, or ended with an error.</summary>
    Failed,
}

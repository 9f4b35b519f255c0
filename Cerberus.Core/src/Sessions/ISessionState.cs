/*
 * Lifecycle states of a session, and the reasons it can call for attention.
 */
namespace Cerberus.Core.Sessions;

public enum SessionState
{
    Starting,
    Running,
    Idle,
    Completed,
    Errored,
    Terminated,
}

public enum AttentionType
{
    WaitingForConfirmation,
    Error,
    NeedsClarification,
    ReadyForReview,
    Blocked,
}

/*
 * Separates a plain session from a run, the two kinds ISessionManager creates.
 */
namespace Cerberus.Core.Sessions;

public enum SessionKind
{
    Session,
    Run,
}

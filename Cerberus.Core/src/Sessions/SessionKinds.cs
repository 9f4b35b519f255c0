/*
 * Filters sessions down to development ones, leaving out promoted runs.
 */
namespace Cerberus.Core.Sessions;

public static class SessionKinds
{
    public static IEnumerable<Session> OnlySessions(this IEnumerable<Session> sessions) =>
        sessions.Where(session => session.Kind == SessionKind.Session);
}

/*
 * Builds and reads the native menu IDs for per-session items, and decides which actions a
 * session's menu offers. IdFor and TryParse are inverses over the "session.{id}.{action}" shape
 * that NativeMenuCommandDispatcher parses. ActionsFor picks actions from a session's status, and
 * LabelFor gives each action its display text.
 */
using Cerberus.Core.Sessions;

namespace Cerberus.Components.NativeMenu;

/// <summary>
/// The per-session fields the native session menu needs, independent of how the
/// session list is modeled in a given host component.
/// </summary>
public sealed record NativeSessionMenuData(Guid SessionId, string Name, SessionStatus Status);

/// <summary>
/// Stable native menu item identifiers for sessions.
/// </summary>
public static class SessionMenuItems
{
    public const string Prefix = "session.";

    /// <summary>
    /// The N format writes the Guid as 32 hex digits with no hyphens or dots, so the ID splits
    /// cleanly on '.'. For example, a Pause item becomes "session.&lt;32 hex digits&gt;.Pause".
    /// </summary>
    public static string IdFor(Guid sessionId, SessionMenuAction action)
        => $"{Prefix}{sessionId:N}.{action}";

    /// <summary>
    /// The out values are reset first and should be used only when the result is true.
    /// </summary>
    public static bool TryParse(string itemId, out Guid sessionId, out SessionMenuAction action)
    {
        sessionId = Guid.Empty;
        action = SessionMenuAction.Open;

        if (!itemId.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // For "session.<32 hex>.Pause" the remainder splits into two segments, the Guid and
        // "Pause"; any extra dot produces a third segment and fails. Enum.TryParse also accepts
        // numeric text such as "99", so IsDefined rejects numbers that name no action. The name
        // match is case-sensitive.
        var segments = itemId[Prefix.Length..].Split('.');
        return segments.Length == 2
            && Guid.TryParseExact(segments[0], "N", out sessionId)
            && Enum.TryParse(segments[1], out action)
            && Enum.IsDefined(action);
    }

    /// <summary>
    /// Open always comes first and Delete always last. For example, Running yields Open, Pause,
    /// AddTasks, Delete, and any status not listed yields only Open and Delete.
    /// </summary>
    public static IReadOnlyList<SessionMenuAction> ActionsFor(SessionStatus status)
    {
        var actions = new List<SessionMenuAction> { SessionMenuAction.Open };

        switch (status)
        {
            case SessionStatus.Created:
                actions.Add(SessionMenuAction.Start);
                actions.Add(SessionMenuAction.AddTasks);
                break;
            case SessionStatus.Running:
                actions.Add(SessionMenuAction.Pause);
                actions.Add(SessionMenuAction.AddTasks);
                break;
            case SessionStatus.Paused:
                actions.Add(SessionMenuAction.Resume);
                actions.Add(SessionMenuAction.AddTasks);
                break;
            // Completed sessions offer review and landing, but cannot be started or given tasks.
            case SessionStatus.Completed:
                actions.Add(SessionMenuAction.ReviewAndLand);
                break;
        }

        actions.Add(SessionMenuAction.Delete);
        return actions;
    }

    /// <summary>
    /// Any action without an arm falls back to its enum name.
    /// </summary>
    public static string LabelFor(SessionMenuAction action) => action switch
    {
        SessionMenuAction.Open => "Open",
        SessionMenuAction.Start => "Start Session",
        SessionMenuAction.Resume => "Resume Session",
        SessionMenuAction.Pause => "Pause Session",
        SessionMenuAction.AddTasks => "Add Tasks...",
        SessionMenuAction.ReviewAndLand => "Review and Land",
        SessionMenuAction.Delete => "Delete Session...",
        _ => action.ToString(),
    };
}

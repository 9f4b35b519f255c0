/*
 * String values a finished agent turn records as its outcome tag; an idle end picks Completed or
 * Interrupted.
 */
namespace Cerberus.Core.Agents.Services;

internal static class AgentTurnOutcome
{
    public const string Completed = "completed";
    public const string Interrupted = "interrupted";
    public const string Errored = "errored";
    public const string Failed = "failed";
    public const string Stopped = "stopped";
    public const string AppExit = "app_exit";
}

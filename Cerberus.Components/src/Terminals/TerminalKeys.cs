/*
 * Builds prefixed string keys that keep plan terminals apart from task terminals.
 */
namespace Cerberus.Components.Terminals;

public static class TerminalKeys
{
    public static string Plan(Guid planId) => $"plan:{planId}";

    public static string Task(Guid taskId) => $"task:{taskId}";
}

namespace Cerberus.Core.Workspaces.Tools;

/// <summary>
/// Domain-level error codes returned by Cerberus MCP tool handlers.
/// </summary>
public static class ToolErrorCodes
{
    /// <summary>The supplied workspace name does not match any known workspace.</summary>
    public const string WorkspaceNotFound = "workspace_not_found";

    /// <summary>The supplied name was invalid.</summary>
    public const string InvalidName = "invalid_name";

    /// <summary>No task matches the supplied slug.</summary>
    public const string TaskNotFound = "task_not_found";

    /// <summary>The task exists but is not in progress.</summary>
    public const string NotInProgress = "not_in_progress";

    /// <summary>The MCP caller is not running inside an agent run.</summary>
    public const string NotARun = "not_a_run";
}

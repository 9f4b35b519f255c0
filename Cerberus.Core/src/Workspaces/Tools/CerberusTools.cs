namespace Cerberus.Core.Workspaces.Tools;

/// <summary>
/// Constants for Cerberus's own MCP tool surface. Composite names like
/// <c>mcp__cerberus__add_repos</c> are built from these values.
/// </summary>
public static class CerberusTools
{
    /// <summary>The MCP server name Cerberus advertises in <c>mcp.json</c>.</summary>
    public const string ServerName = "cerberus";

    /// <summary>
    /// MCP tool name (without the server prefix) for the repo-injection tool.
    /// </summary>
    public const string AddRepos = "add_repos";

    /// <summary>MCP tool name for the workspace creation tool.</summary>
    public const string CreateWorkspace = "create_workspace";

    /// <summary>MCP tool name that ends a task.</summary>
    public const string FinishTask = "finish_task";

    /// <summary>
    /// MCP tool name an implementer uses to mark the task as needing planning.
    /// </summary>
    public const string NeedsPlanning = "needs_planning";

    /// <summary>
    /// Allowed-tools rule covering every Cerberus MCP tool.
    /// </summary>
    public const string AllowedToolsRule = $"mcp__{ServerName}";
}

using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Workspaces.Tools;

/// <summary>
/// MCP request that creates a workspace with the given repos.
/// </summary>
[ToolRequest(Name = "create_workspace", ResponseType = typeof(ToolResult<WorkspaceReposReport>))]
public sealed record CreateWorkspaceWithRepos(string Name, string[] Paths);

/// <summary>MCP request that adds repos to an existing workspace.</summary>
[ToolRequest(Name = "add_repos", ResponseType = typeof(ToolResult<WorkspaceReposReport>))]
public sealed record AddReposToWorkspace(Guid WorkspaceId, string[] Paths);

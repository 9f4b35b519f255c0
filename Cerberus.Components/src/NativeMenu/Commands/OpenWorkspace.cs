namespace Cerberus.Components.NativeMenu.Commands;

/// <summary>
/// Command to open a workspace
/// </summary>
public sealed record OpenWorkspace(Guid WorkspaceId);

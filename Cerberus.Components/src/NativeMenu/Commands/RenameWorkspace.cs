namespace Cerberus.Components.NativeMenu.Commands;

/// <summary>
/// Command to rename current workspace
/// </summary>
public sealed record RenameWorkspace();

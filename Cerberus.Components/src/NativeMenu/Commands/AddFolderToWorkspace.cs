/*
 * Declares a sealed, memberless record type; any two of its instances compare equal.
 */
namespace Cerberus.Components.NativeMenu.Commands;

public sealed record AddFolderToWorkspace;

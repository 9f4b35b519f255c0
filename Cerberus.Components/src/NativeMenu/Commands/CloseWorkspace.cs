/*
 * Declares a sealed record with no properties, so equality depends only on its type.
 */
namespace Cerberus.Components.NativeMenu.Commands;

public sealed record CloseWorkspace;

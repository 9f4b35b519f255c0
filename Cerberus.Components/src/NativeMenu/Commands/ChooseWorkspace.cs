/*
 * An empty sealed record: it carries no data, and no type can derive from it.
 */
namespace Cerberus.Components.NativeMenu.Commands;

public sealed record ChooseWorkspace;

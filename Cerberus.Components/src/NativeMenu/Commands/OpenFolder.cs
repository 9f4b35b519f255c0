/*
 * Defines a sealed record without members, so every instance equals every other.
 */
namespace Cerberus.Components.NativeMenu.Commands;

public sealed record OpenFolder;

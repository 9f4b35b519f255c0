/*
 * Defines an empty sealed record, so all instances are value-equal and interchangeable.
 */
namespace Cerberus.Components.NativeMenu.Commands;

public sealed record CheckForUpdates;

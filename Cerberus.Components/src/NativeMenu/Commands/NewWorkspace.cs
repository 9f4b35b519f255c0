/*
 * An empty sealed record whose instances always compare equal and hash alike.
 */
namespace Cerberus.Components.NativeMenu.Commands;

public sealed record NewWorkspace;

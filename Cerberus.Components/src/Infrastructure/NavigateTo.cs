/*
 * Message carrying the route path that the navigation shortcuts publish on the bus.
 */
namespace Cerberus.Components.Infrastructure;

public sealed record NavigateTo(string Route);

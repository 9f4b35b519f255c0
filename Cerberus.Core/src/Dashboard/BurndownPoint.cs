namespace Cerberus.Core.Dashboard;

// Remaining tasks at an instant; the step chart holds each value until the next point.
public sealed record BurndownPoint(DateTime At, int Remaining);

namespace Cerberus.Core.Licensing.Events;

/// <summary>
/// Published whenever the license state changes, so an activation or a lapse is seen without a restart.
/// </summary>
public sealed record LicenseChangedEvent();

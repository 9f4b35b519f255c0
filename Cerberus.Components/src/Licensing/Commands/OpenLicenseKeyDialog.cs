namespace Cerberus.Components.Licensing.Commands;

/// <summary>
/// Message asking for the license key dialog to open. It carries no data.
/// </summary>
public sealed record OpenLicenseKeyDialog;

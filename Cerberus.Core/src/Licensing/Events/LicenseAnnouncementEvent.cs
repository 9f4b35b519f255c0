namespace Cerberus.Core.Licensing.Events;

/// <summary>
/// A one-off license announcement to show the user.
/// </summary>
public sealed record LicenseAnnouncementEvent(string Text);

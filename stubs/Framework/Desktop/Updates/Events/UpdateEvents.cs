// Stand-in for outside code (Mythetech.Framework desktop update events).
namespace Mythetech.Framework.Desktop.Updates.Events;

/// <summary>An update check finished; <paramref name="Update"/> is null when the app is up to date.</summary>
public sealed record UpdateCheckCompleted(AvailableUpdate? Update);

public sealed record UpdateCheckFailed(Exception Error);

// Stand-in for outside code (Mythetech.Framework settings): published after a settings object is saved.
namespace Mythetech.Framework.Infrastructure.Settings.Events;

public sealed record SettingsModelChanged<T>(T Settings) where T : SettingsBase;

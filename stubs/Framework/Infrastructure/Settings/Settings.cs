// Stand-in for outside code (Mythetech.Framework settings): settings contracts.
using System.Text.Json.Serialization;

namespace Mythetech.Framework.Infrastructure.Settings;

/// <summary>A section of settings, stored as JSON under <see cref="SettingsId"/>.</summary>
public abstract class SettingsBase
{
    [JsonIgnore] public abstract string SettingsId { get; }
    [JsonIgnore] public abstract string DisplayName { get; }
    [JsonIgnore] public abstract string Icon { get; }
    [JsonIgnore] public abstract int Order { get; }
    [JsonIgnore] public virtual bool ShowInPanel => true;

    /// <summary>A component type drawn at the top of the section in the settings panel.</summary>
    [JsonIgnore] public virtual Type? BeginningContent => null;

    /// <summary>True between <see cref="MarkDirty"/> and the next save or reload.</summary>
    [JsonIgnore] public bool IsDirty { get; private set; }

    public void MarkDirty() => IsDirty = true;

    internal void MarkClean() => IsDirty = false;
}

/// <summary>Marks a property the settings panel edits.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SettingAttribute : Attribute
{
    public string? Label { get; set; }
    public string? Description { get; set; }
    public string? Group { get; set; }
    public int Order { get; set; }
    /// <summary>Comma-separated choices, shown as a select.</summary>
    public string? Options { get; set; }
    public int Min { get; set; } = int.MinValue;
    public int Max { get; set; } = int.MaxValue;
    public int Step { get; set; } = 1;
    /// <summary>Label above the editor instead of beside it.</summary>
    public bool Stacked { get; set; }
    /// <summary>Stored, but never shown in the panel.</summary>
    public bool Hide { get; set; }
}

public interface ISettingsProvider
{
    T? GetSettings<T>() where T : SettingsBase;

    /// <summary>Saves the settings and publishes <c>SettingsModelChanged&lt;T&gt;</c> for their runtime type.</summary>
    Task NotifySettingsChangedAsync(SettingsBase settings);
}

public interface ISettingsStorage
{
    /// <summary>The stored JSON for the section, or null if it was never saved.</summary>
    Task<string?> LoadSettingsAsync(string settingsId);

    Task SaveSettingsAsync(string settingsId, string json);
}

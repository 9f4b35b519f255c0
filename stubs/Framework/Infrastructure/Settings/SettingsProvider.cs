// Stand-in for outside code (Mythetech.Framework settings): JSON file storage under the user's profile and the settings provider.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings.Events;

namespace Mythetech.Framework.Infrastructure.Settings;

/// <summary>One <c>&lt;settingsId&gt;.json</c> per section in <see cref="Folder"/>.</summary>
public sealed class FileSettingsStorage(string folder) : ISettingsStorage
{
    public string Folder { get; } = folder;

    /// <summary><c>~/.config/&lt;appName&gt;/settings</c>, resolved from the profile folder (HOME).</summary>
    public static FileSettingsStorage ForApp(string appName) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".config", appName, "settings"));

    public string PathFor(string settingsId) => Path.Combine(Folder, string.Concat(settingsId.Select(
        c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json");

    public async Task<string?> LoadSettingsAsync(string settingsId)
    {
        var path = PathFor(settingsId);
        return File.Exists(path) ? await File.ReadAllTextAsync(path).ConfigureAwait(false) : null;
    }

    public async Task SaveSettingsAsync(string settingsId, string json)
    {
        Directory.CreateDirectory(Folder);
        var path = PathFor(settingsId);
        var temp = path + ".tmp";
        await File.WriteAllTextAsync(temp, json).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }
}

/// <summary>
/// Holds one instance per settings class (every concrete <see cref="SettingsBase"/> in the loaded app assemblies,
/// plus any asked for by type), filled from storage when first created.
/// </summary>
public sealed class SettingsProvider(ISettingsStorage storage, IMessageBus bus, ILogger<SettingsProvider> logger) : ISettingsProvider
{
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        TypeInfoResolver = new DefaultJsonTypeInfoResolver
        {
            Modifiers =
            {
                info =>
                {
                    if (info.Kind != JsonTypeInfoKind.Object || !typeof(SettingsBase).IsAssignableFrom(info.Type)) return;
                    foreach (var property in info.Properties.Where(p => p.Set is null).ToList()) info.Properties.Remove(property);
                }
            }
        }
    };

    private readonly Dictionary<Type, SettingsBase> _settings = new();
    private bool _scanned;

    public T? GetSettings<T>() where T : SettingsBase => (T?)Get(typeof(T));

    /// <summary>Every known settings section, ordered by <see cref="SettingsBase.Order"/> (for the settings panel).</summary>
    public IReadOnlyList<SettingsBase> GetAll()
    {
        lock (_settings)
        {
            if (!_scanned)
            {
                _scanned = true;
                foreach (var type in TypeScan.ConcreteTypes(t => t.IsSubclassOf(typeof(SettingsBase)) && t.GetConstructor(Type.EmptyTypes) is not null))
                    Get(type);
            }
            return _settings.Values.OrderBy(s => s.Order).ToList();
        }
    }

    public async Task NotifySettingsChangedAsync(SettingsBase settings)
    {
        var type = settings.GetType();
        var json = JsonSerializer.Serialize(settings, type, Json);
        await storage.SaveSettingsAsync(settings.SettingsId, json);
        settings.MarkClean();
        var held = Get(type);
        if (held is not null && !ReferenceEquals(held, settings)) CopyInto(settings, held);

        var message = Activator.CreateInstance(typeof(SettingsModelChanged<>).MakeGenericType(type), held ?? settings)!;
        var publish = typeof(IMessageBus).GetMethod(nameof(IMessageBus.PublishAsync))!.MakeGenericMethod(message.GetType());
        await (Task)publish.Invoke(bus, [message])!;
    }

    /// <summary>Drops unsaved edits: reloads the section from storage (or its defaults if never saved).</summary>
    public void Revert(SettingsBase settings)
    {
        lock (_settings) Load(settings);
    }

    private SettingsBase? Get(Type type)
    {
        lock (_settings)
        {
            if (_settings.TryGetValue(type, out var existing)) return existing;
            if (type.IsAbstract || type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) is null)
                return null;
            var created = (SettingsBase)Activator.CreateInstance(type, nonPublic: true)!;
            Load(created);
            _settings[type] = created;
            return created;
        }
    }

    private void Load(SettingsBase target)
    {
        var type = target.GetType();
        SettingsBase source;
        try
        {
            var json = Task.Run(() => storage.LoadSettingsAsync(target.SettingsId)).GetAwaiter().GetResult();
            source = (json is null ? null : (SettingsBase?)JsonSerializer.Deserialize(json, type, Json))
                     ?? (SettingsBase)Activator.CreateInstance(type, nonPublic: true)!;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Settings {SettingsId} could not be read; defaults are used", target.SettingsId);
            source = (SettingsBase)Activator.CreateInstance(type, nonPublic: true)!;
        }
        if (!ReferenceEquals(source, target)) CopyInto(source, target);
        target.MarkClean();
    }

    private static void CopyInto(SettingsBase source, SettingsBase target)
    {
        foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                     .Where(p => p is { CanRead: true, CanWrite: true } && p.GetIndexParameters().Length == 0 && p.SetMethod!.IsPublic))
            property.SetValue(target, property.GetValue(source));
    }
}

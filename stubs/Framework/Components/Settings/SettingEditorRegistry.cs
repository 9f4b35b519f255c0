// Stand-in for outside code (Mythetech.Framework settings panel): which component edits a non-primitive setting type.
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace Mythetech.Framework.Components.Settings;

/// <summary>
/// Maps a [Setting] property type to the editor component the <see cref="SettingsPanel"/> draws for it. The editor gets
/// the parameters <c>Settings</c> (SettingsBase), <c>Property</c> (PropertyInfo), <c>Attribute</c> (SettingAttribute) and
/// <c>OnValueChanged</c> (EventCallback).
/// </summary>
public static class SettingEditorRegistry
{
    private static readonly Dictionary<Type, Type> Editors = new();

    public static void Register<TValue, TEditor>() where TEditor : IComponent => Register(typeof(TValue), typeof(TEditor));

    public static void Register(Type valueType, Type editorType)
    {
        if (!typeof(IComponent).IsAssignableFrom(editorType))
            throw new ArgumentException($"{editorType} is not a component", nameof(editorType));
        lock (Editors) Editors[valueType] = editorType;
    }

    /// <summary>The editor for the type (or its nearest registered base type), if any.</summary>
    public static Type? Find(Type valueType)
    {
        lock (Editors)
        {
            for (var type = valueType; type is not null; type = type.BaseType)
                if (Editors.TryGetValue(type, out var editor)) return editor;
            return null;
        }
    }

    /// <summary>Registers the editor while the app's services are set up.</summary>
    public static IServiceCollection AddSettingEditor<TValue, TEditor>(this IServiceCollection services) where TEditor : IComponent
    {
        Register<TValue, TEditor>();
        return services;
    }
}

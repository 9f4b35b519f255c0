// Stand-in for outside code (Mythetech.Framework keyboard): app-wide shortcut definitions a listener component dispatches.
using Microsoft.Extensions.DependencyInjection;
using MudBlazor.Utilities;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Mythetech.Framework.Infrastructure.Keyboard;

public sealed record KeyBinding(JsKey Key, IReadOnlyCollection<JsKeyModifier> Modifiers)
{
    /// <summary>Cmd on macOS, Ctrl elsewhere.</summary>
    public static KeyBinding CtrlOrCmd(JsKey key) =>
        new(key, [OperatingSystem.IsMacOS() ? JsKeyModifier.MetaLeft : JsKeyModifier.ControlLeft]);
}

public sealed record KeyBindingEntry(string Id, string Category, string Description, KeyBinding Binding,
    Func<IMessageBus, IServiceProvider, Task> Handler);

public sealed class KeyBindingBuilder
{
    private readonly List<KeyBindingEntry> _bindings = [];
    private string _category = "General";

    public IReadOnlyList<KeyBindingEntry> Bindings => _bindings;

    public KeyBindingBuilder Category(string category)
    {
        _category = category;
        return this;
    }

    public KeyBindingBuilder Add(string id, string description, KeyBinding binding, Func<IMessageBus, IServiceProvider, Task> handler)
    {
        _bindings.RemoveAll(b => b.Id == id);
        _bindings.Add(new KeyBindingEntry(id, _category, description, binding, handler));
        return this;
    }
}

public static class KeyBindingServiceCollectionExtensions
{
    /// <summary>Adds bindings to the app's one <see cref="KeyBindingBuilder"/> singleton.</summary>
    public static IServiceCollection AddKeyBindings(this IServiceCollection services, Action<KeyBindingBuilder> configure)
    {
        services.AddSingleton(new KeyBindingConfiguration(configure));
        if (services.All(d => d.ServiceType != typeof(KeyBindingBuilder)))
            services.AddSingleton(sp =>
            {
                var builder = new KeyBindingBuilder();
                foreach (var configuration in sp.GetServices<KeyBindingConfiguration>()) configuration.Configure(builder);
                return builder;
            });
        return services;
    }

    private sealed record KeyBindingConfiguration(Action<KeyBindingBuilder> Configure);
}

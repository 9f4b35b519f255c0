// Stand-in for outside code (Mythetech.Framework desktop): registers the framework and the Hermes window services on
// the app builder and keeps the window options.
using Mythetech.Framework.Components;
using System.Drawing;
using Hermes;
using Hermes.Blazor;
using Hermes.Contracts.Notifications;
using Hermes.Menu;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mythetech.Framework.Infrastructure.Extensions;

namespace Mythetech.Framework.Desktop.Extensions;

public static class DesktopAppExtensions
{
    /// <summary>
    /// The framework services (<c>AddMythetechFramework</c>), the native menu bar and notifications, and the window
    /// options: <paramref name="size"/> is the starting size, <paramref name="minimumSize"/> the smallest.
    /// </summary>
    public static HermesBlazorAppBuilder AddMythetechApp(this HermesBlazorAppBuilder builder, Size size, Size minimumSize,
        Action<HermesWindowOptions>? configure = null)
    {
        var window = builder.Window;
        (window.Width, window.Height, window.MinWidth, window.MinHeight) = (size.Width, size.Height, minimumSize.Width, minimumSize.Height);
        configure?.Invoke(window);
        builder.HostPage.Title = window.Title;

        builder.Services.AddMythetechFramework(window.Title);
        builder.Services.AddMythetechComponents();
        builder.Services.TryAddSingleton<NativeMenuBar>();
        builder.Services.TryAddSingleton<TitleBarNotifications>();
        builder.Services.TryAddSingleton<INativeNotifications>(sp => sp.GetRequiredService<TitleBarNotifications>());
        return builder;
    }
}

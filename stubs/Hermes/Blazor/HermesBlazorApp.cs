// Stand-in for outside code (Hermes Blazor host): builds and runs the app as an interactive Blazor Server page on
// ASP.NET Core's own web server, bound to 127.0.0.1 at the address from configuration (--urls or "Urls"). The browser
// tab is the window.
using Microsoft.Extensions.Diagnostics.Metrics;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Hermes.Blazor;

public sealed class HermesBlazorAppBuilder : IHostApplicationBuilder
{
    /// <summary>Used when configuration names no address.</summary>
    public const string DefaultUrl = "http://127.0.0.1:5000";

    private readonly WebApplicationBuilder _web;

    public HermesBlazorAppBuilder(string[] args)
    {
        _web = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = ContentRoot() });
        if (string.IsNullOrWhiteSpace(_web.Configuration[WebHostDefaults.ServerUrlsKey]))
        {
            _web.WebHost.UseUrls(DefaultUrl);
        }

        // A second window is a second process: when the configured address is taken, it takes a free port.
        var url = (_web.Configuration[WebHostDefaults.ServerUrlsKey] ?? DefaultUrl).Split(';')[0];
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Port > 0 && !PortFree(uri.Port))
        {
            _web.WebHost.UseUrls($"{uri.Scheme}://127.0.0.1:0");
        }

        // Serves the package assets (_content/..., _framework/...) of an unpublished build outside Development too
        // (Development does this itself); a published app has no such manifest and this does nothing.
        if (!_web.Environment.IsDevelopment())
        {
            _web.WebHost.UseStaticWebAssets();
        }

        // The tab is the window: a closed one is let go soon rather than kept for a reconnect.
        _web.Services.AddRazorComponents().AddInteractiveServerComponents(o => o.DisconnectedCircuitRetentionPeriod = TimeSpan.FromSeconds(5));
        var name = _web.Environment.ApplicationName;
        HostPage.Title = name;
        HostPage.Stylesheets.AddRange(["_content/MudBlazor/MudBlazor.min.css", "css/app.css", $"{name}.styles.css"]);
        HostPage.Scripts.Add("_content/MudBlazor/MudBlazor.min.js");
    }

    public static HermesBlazorAppBuilder CreateBuilder(string[] args) => new(args);

    public IServiceCollection Services => _web.Services;
    public ConfigurationManager Configuration => _web.Configuration;
    public ILoggingBuilder Logging => _web.Logging;
    public IWebHostEnvironment Environment => _web.Environment;

    /// <summary>The window's options (title, size); kept on the built app's <see cref="WebViewWindow"/>.</summary>
    public HermesWindowOptions Window { get; } = new();

    /// <summary>The HTML shell: title, stylesheets, scripts, extra markup and the root components.</summary>
    public HermesHostPageOptions HostPage { get; } = new();

    /// <summary>The app's root components, e.g. <c>RootComponents.Add&lt;App&gt;("#app")</c>.</summary>
    public HermesHostPageOptions RootComponents => HostPage;

    IDictionary<object, object> IHostApplicationBuilder.Properties => ((IHostApplicationBuilder)_web).Properties;
    IConfigurationManager IHostApplicationBuilder.Configuration => _web.Configuration;
    IHostEnvironment IHostApplicationBuilder.Environment => _web.Environment;
    IMetricsBuilder IHostApplicationBuilder.Metrics => _web.Metrics;

    void IHostApplicationBuilder.ConfigureContainer<TContainerBuilder>(IServiceProviderFactory<TContainerBuilder> factory, Action<TContainerBuilder>? configure) =>
        ((IHostApplicationBuilder)_web).ConfigureContainer(factory, configure);

    public HermesBlazorApp Build()
    {
        if (HostPage.RootComponents.Count == 0)
        {
            throw new InvalidOperationException("No root component was added; call RootComponents.Add<TApp>(\"#app\") before Build.");
        }

        _web.Services.AddSingleton(HostPage);
        var web = _web.Build();
        web.UseStaticFiles();
        web.UseRouting();
        web.UseAntiforgery();
        if (File.Exists(Path.Combine(AppContext.BaseDirectory, $"{web.Environment.ApplicationName}.staticwebassets.endpoints.json")))
        {
            web.MapStaticAssets();
        }
        web.MapRazorComponents<HermesHostPage>().AddInteractiveServerRenderMode();

        HermesWindow.Logger = web.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Hermes.Window");
        var window = WebViewWindow.Current = new WebViewWindow(Window);
        return new HermesBlazorApp(web, window);
    }

    private static bool PortFree(int port)
    {
        try
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            listener.Stop();
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }

    /// <summary>The current folder when it holds the app's settings, else the folder of the program.</summary>
    private static string ContentRoot() =>
        File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "appsettings.json"))
            ? Directory.GetCurrentDirectory()
            : AppContext.BaseDirectory;
}

public sealed class HermesBlazorApp : IAsyncDisposable
{
    internal HermesBlazorApp(WebApplication web, WebViewWindow window)
    {
        Web = web;
        Window = window;
    }

    /// <summary>The underlying web application.</summary>
    public WebApplication Web { get; }

    /// <summary>The app's services; the provider is also <see cref="IAsyncDisposable"/>.</summary>
    public IServiceProvider Services => Web.Services;

    public WebViewWindow Window { get; }

    /// <summary>Serves the page until the host stops (Ctrl+C or <see cref="StopAsync"/>), then disposes the host.</summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        await StartAsync(ct);
        await Web.WaitForShutdownAsync(ct);
        await Web.DisposeAsync();
    }

    /// <summary>Starts the web server and logs the address the window is at.</summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        await Web.StartAsync(ct);
        Window.Url = Web.Urls.FirstOrDefault();
        Web.Logger.LogInformation("{Title} is open at {Url}", Window.Options.Title, Window.Url);
    }

    public Task StopAsync(CancellationToken ct = default) => Web.StopAsync(ct);

    public ValueTask DisposeAsync() => Web.DisposeAsync();
}

// Stand-in for outside code (Mythetech.Framework MCP): the HTTP MCP server (ModelContextProtocol.AspNetCore on its own Kestrel host).
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Protocol;
using Mythetech.Framework.Infrastructure.Mcp.Server;

namespace Mythetech.Framework.Infrastructure.Mcp;

public sealed class McpServerHostOptions
{
    public string ServerName { get; set; } = "Mythetech";
    /// <summary>Port on 127.0.0.1; 0 picks a free one.</summary>
    public int HttpPort { get; set; } = 3335;
    /// <summary>Where the [McpTool] classes are looked for; empty means every loaded app assembly.</summary>
    public List<Assembly> ToolAssemblies { get; } = [];
}

/// <summary>Serves every registered tool over MCP's streamable HTTP transport at <see cref="HttpEndpoint"/>.</summary>
public sealed class McpServerState(McpServerHostOptions options, McpToolRegistry registry, McpToolInvoker invoker,
    ILoggerFactory loggerFactory) : IAsyncDisposable
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private WebApplication? _app;

    public bool IsRunning => _app is not null;

    /// <summary>The MCP endpoint, e.g. <c>http://127.0.0.1:3335/mcp</c>; null while stopped.</summary>
    public string? HttpEndpoint { get; private set; }

    /// <summary>The configured port, unless the MCP_HTTP_PORT variable names another (0 for a free one), so
    /// several copies of the app can run side by side on one machine.</summary>
    private int Port => int.TryParse(Environment.GetEnvironmentVariable("MCP_HTTP_PORT"), out var port) ? port : options.HttpPort;

    public async Task StartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_app is not null) return;
            var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
            builder.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, Port));
            builder.Services.AddSingleton(loggerFactory);
            builder.Services.Configure<ConsoleLifetimeOptions>(o => o.SuppressStatusMessages = true);
            builder.Services.AddRouting();
            Microsoft.Extensions.DependencyInjection.McpServerServiceCollectionExtensions
                .AddMcpServer(builder.Services, o => o.ServerInfo = new Implementation { Name = options.ServerName, Version = "1.0.0" })
                .WithHttpTransport()
                .WithTools(registry.Tools.Select(t => new McpHttpTool(t, invoker)));
            var app = builder.Build();
            app.MapMcp("/mcp");
            await app.StartAsync();

            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            HttpEndpoint = $"http://127.0.0.1:{new Uri(address).Port}/mcp";
            _app = app;
            loggerFactory.CreateLogger<McpServerState>().LogInformation(
                "MCP server {Name} serving {Count} tools at {Endpoint}", options.ServerName, registry.Tools.Count, HttpEndpoint);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_app is null) return;
            await _app.StopAsync();
            await _app.DisposeAsync();
            _app = null;
            HttpEndpoint = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync() => await StopAsync();
}

public static class McpServiceCollectionExtensions
{
    /// <summary>Registers the tool registry, invoker and <see cref="McpServerState"/>; the server starts on <see cref="McpServerState.StartAsync"/>.</summary>
    public static IServiceCollection AddMcpServer(this IServiceCollection services, Action<McpServerHostOptions> configure)
    {
        var options = new McpServerHostOptions();
        configure(options);
        services.AddSingleton(options);
        services.AddSingleton<McpToolRegistry>();
        services.AddSingleton<McpToolInvoker>();
        services.AddSingleton<McpServerState>();
        return services;
    }
}

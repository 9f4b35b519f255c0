using System.Text.Json;
using Cerberus.Core.Storage;
using Cerberus.Core.Workspaces.Services;
using Microsoft.Extensions.Logging;
using Mythetech.Agents.Conversations;
using Mythetech.Framework.Infrastructure.Mcp;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// Starts the tool server and writes the config a planner connects through.
/// </summary>
/// <remarks>
/// The server already exists for the agent chats, so planning reuses its
/// in-process tool path rather than growing a second registry.
///
/// Started once for the whole process rather than per terminal: every
/// planner connects to the same endpoint, and a fresh one each launch would
/// only add ports to probe.
/// </remarks>
internal sealed class PlanningTools : IPlanningTools, ICerberusToolServer, IDisposable
{
    private readonly McpServerState _server;
    private readonly McpToolRegistry _registry;
    private readonly McpToolInvoker _invoker;
    private readonly ISmokeTestContext _smoke;
    private readonly StoragePaths _paths;
    private readonly ILogger<PlanningTools> _logger;
    private readonly SemaphoreSlim _connectLock = new(1, 1);

    public PlanningTools(
        McpServerState server,
        McpToolRegistry registry,
        McpToolInvoker invoker,
        ISmokeTestContext smoke,
        StoragePaths paths,
        ILogger<PlanningTools> logger)
    {
        _server = server;
        _registry = registry;
        _invoker = invoker;
        _smoke = smoke;
        _paths = paths;
        _logger = logger;
    }

    public async Task<Uri?> EnsureRunningAsync(CancellationToken ct = default)
    {
        // Headless runs tear the web host down, so nothing could reach it
        // anyway.
        if (_smoke.IsEnabled)
        {
            // Returning null means no tool server, and callers go on without tools.
            return null;
        }

        // The lock ensures concurrent callers start the server only once.
        await _connectLock.WaitAsync(ct);
        try
        {
            if (!_server.IsRunning)
            {
                await _server.StartAsync();
            }

            // A null or relative endpoint gives null rather than an exception.
            return Uri.TryCreate(_server.HttpEndpoint, UriKind.Absolute, out var uri) ? uri : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The Cerberus tool server could not start");
            return null;
        }
        finally
        {
            _connectLock.Release();
        }
    }

    public async Task<AgentHostTools?> GetHostToolsAsync(CancellationToken ct = default)
    {
        var endpoint = await EnsureRunningAsync(ct);

        return endpoint is null ? null : new AgentHostTools("cerberus", endpoint, _registry, _invoker);
    }

    public async Task<string?> ConnectAsync(CancellationToken ct = default)
    {
        var endpoint = await EnsureRunningAsync(ct);
        if (endpoint is null)
        {
            return null;
        }

        // The same shape McpServerDefinition produces for running servers.
        var config = new Dictionary<string, object?>
        {
            ["mcpServers"] = new Dictionary<string, object?>
            {
                ["cerberus"] = new Dictionary<string, string>
                {
                    ["type"] = "http",
                    ["url"] = endpoint.ToString(),
                },
            },
        };

        try
        {
            Directory.CreateDirectory(_paths.McpConfigs);
            // The sweep runs before the write so this process's own file, named for its id, is
            // never deleted by it.
            ClearStaleConfigs(_paths, ProcessLiveness.IsRunningCerberus);

            await File.WriteAllTextAsync(
                _paths.PlanningMcpConfig,
                JsonSerializer.Serialize(config),
                ct);

            // The path is returned only once the file has been written.
            return _paths.PlanningMcpConfig;
        }
        catch (IOException ex)
        {
            _logger.LogWarning(ex, "The planning MCP config could not be written; planning continues without tools");
            return null;
        }
    }

    /// <summary>
    /// Removes config files left behind by processes that are gone, and those
    /// that name no process.
    /// </summary>
    internal static void ClearStaleConfigs(StoragePaths paths, Func<int, bool> isRunning)
    {
        // The glob also matches files with no id or a non-numeric suffix, and those are always
        // deleted.
        foreach (var file in Directory.EnumerateFiles(paths.McpConfigs, "planning*.json"))
        {
            // "planning-123" gives "123"; "planning" gives an empty string, which does not parse
            // and so is deleted.
            var suffix = Path.GetFileNameWithoutExtension(file)["planning".Length..].TrimStart('-');
            if (int.TryParse(suffix, out var pid) && (pid == Environment.ProcessId || isRunning(pid)))
            {
                continue;
            }

            try
            {
                File.Delete(file);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    public void Dispose()
    {
        // After this the lock is gone, so EnsureRunningAsync must not be called afterwards.
        _connectLock.Dispose();

        try
        {
            File.Delete(_paths.PlanningMcpConfig);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}

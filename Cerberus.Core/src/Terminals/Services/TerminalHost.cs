using System.Collections.Concurrent;
using Cerberus.Core.Terminals.Events;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// Keeps hosted terminals alive across component remounts.
/// </summary>
/// <remarks>
/// A slide transition remounts its body, so a terminal tied to the component
/// that started it dies on every step. Keeping them here lets the plan be
/// reviewed and revised over several steps.
/// </remarks>
internal sealed class TerminalHost : ITerminalHost
{
    private const int DefaultScrollbackLimit = 1_000_000;

    private readonly IPtyTerminalService _pty;
    private readonly IMessageBus _bus;
    private readonly ILogger<TerminalHost> _logger;
    private readonly ConcurrentDictionary<string, HostedTerminal> _terminals = new();

    /// <summary>
    /// Guards start so two events cannot spawn the same key twice.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);
    private readonly int _scrollbackLimit;

    public TerminalHost(IPtyTerminalService pty, IMessageBus bus, ILogger<TerminalHost> logger)
        : this(pty, bus, logger, DefaultScrollbackLimit)
    {
    }

    internal TerminalHost(IPtyTerminalService pty, IMessageBus bus, ILogger<TerminalHost> logger, int scrollbackLimit)
    {
        _pty = pty;
        _bus = bus;
        _logger = logger;
        _scrollbackLimit = scrollbackLimit;
    }

    public IHostedTerminal? Find(string key) => _terminals.GetValueOrDefault(key);

    public async Task<IHostedTerminal> StartAsync(
        string key,
        TerminalLaunch launch,
        int cols,
        int rows,
        CancellationToken ct = default)
    {
        HostedTerminal hosted;

        await _startLock.WaitAsync(ct);
        try
        {
            // A key already running is returned as it is, and the new launch, size and environment
            // are ignored.
            if (_terminals.TryGetValue(key, out var existing))
            {
                return existing;
            }

            var process = await _pty.StartAsync(
                launch.WorkingDirectory, launch.Command, cols, rows, launch.Environment, ct);

            hosted = new HostedTerminal(key, process, _scrollbackLimit, _logger);
            // The terminal is registered before the pump starts, so ForgetAsync always finds it
            // even if the process exits at once.
            _terminals[key] = hosted;

            // The pump reports the end itself, so a process that exits on its
            // own is forgotten and announced without waiting for Stop.
            hosted.Start(() => ForgetAsync(hosted));
        }
        finally
        {
            _startLock.Release();
        }

        // Publishing happens after the lock is released, so a subscriber that calls StartAsync
        // does not deadlock.
        await _bus.PublishAsync(new HostedTerminalChangedEvent(key, IsRunning: true));
        return hosted;
    }

    public async Task StopAsync(string key)
    {
        // TryRemove before dispose means ForgetAsync, fired by the pump during dispose, finds
        // nothing and does not publish a second stopped event.
        if (!_terminals.TryRemove(key, out var hosted))
        {
            return;
        }

        await hosted.DisposeAsync();
        await _bus.PublishAsync(new HostedTerminalChangedEvent(key, IsRunning: false));
    }

    private async Task ForgetAsync(HostedTerminal hosted)
    {
        // Removal matches both key and instance, so a terminal that ended late cannot remove a
        // newer one started under the same key.
        if (!_terminals.TryRemove(new KeyValuePair<string, HostedTerminal>(hosted.Key, hosted)))
        {
            return;
        }

        await _bus.PublishAsync(new HostedTerminalChangedEvent(hosted.Key, IsRunning: false));
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var key in _terminals.Keys.ToList())
        {
            // No stopped event is published during host disposal.
            if (_terminals.TryRemove(key, out var hosted))
            {
                await hosted.DisposeAsync();
            }
        }

        _startLock.Dispose();
    }
}

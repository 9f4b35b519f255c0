// Stand-in for outside code (Mythetech.Framework smoke tests): the headless smoke-run flag and check contract, and the
// run of the checks in the window once it has connected.
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection;

namespace Mythetech.Framework.Infrastructure.Smoke;

public interface ISmokeTestContext
{
    /// <summary>True while the app runs headless to prove it starts (a smoke run).</summary>
    bool IsEnabled { get; }
}

/// <summary>Set <see cref="IsEnabled"/> before the app starts when the run is a smoke run.</summary>
public sealed class SmokeTestContext : ISmokeTestContext
{
    private readonly TaskCompletionSource<IReadOnlyList<SmokeCheckResult>> _verdict = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _started;

    public bool IsEnabled { get; set; }

    /// <summary>Every check's outcome, once the window has connected and the checks have run.</summary>
    public Task<IReadOnlyList<SmokeCheckResult>> Verdict => _verdict.Task;

    /// <summary>
    /// Runs every check registered in the window's scope (so checks that need the page's JS runtime get the window's),
    /// one after another, each within its own timeout; only the first window's run counts.
    /// </summary>
    public async Task RunChecksAsync(IServiceProvider windowServices)
    {
        if (!IsEnabled || Interlocked.Exchange(ref _started, 1) == 1) return;
        var results = new List<SmokeCheckResult>();
        foreach (var check in windowServices.GetServices<ISmokeCheck>())
        {
            using var timeout = new CancellationTokenSource(check.Timeout);
            try
            {
                await check.RunAsync(timeout.Token).WaitAsync(check.Timeout);
                results.Add(new(check.Name, null));
            }
            catch (Exception ex)
            {
                results.Add(new(check.Name, ex is TimeoutException ? $"did not finish within {check.Timeout}" : ex.Message));
            }
        }
        _verdict.TrySetResult(results);
    }
}

/// <summary>One check's outcome; <see cref="Failure"/> is null when it passed.</summary>
public sealed record SmokeCheckResult(string Name, string? Failure)
{
    public bool Passed => Failure is null;
}

/// <summary>Starts the checks when a window (a page's circuit) connects during a smoke run.</summary>
internal sealed class SmokeCircuitHandler(SmokeTestContext context, IServiceProvider windowServices) : CircuitHandler
{
    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        if (context.IsEnabled) _ = Task.Run(() => context.RunChecksAsync(windowServices));
        return Task.CompletedTask;
    }
}

public interface ISmokeCheck
{
    string Name { get; }
    TimeSpan Timeout => TimeSpan.FromSeconds(30);
    Task RunAsync(CancellationToken cancellationToken);
}

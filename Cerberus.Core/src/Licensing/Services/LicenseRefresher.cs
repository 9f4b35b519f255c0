using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cerberus.Core.Licensing.Services;

/// <summary>
/// Refreshes the license on a fixed interval for the life of the host.
/// </summary>
internal sealed class LicenseRefresher : IAsyncDisposable
{
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(3);

    /// <remarks>
    /// The longest period a timer accepts.
    /// </remarks>
    private static readonly TimeSpan LongestTimerPeriod = TimeSpan.FromMilliseconds(uint.MaxValue - 1);

    private readonly ILicenseService _license;
    private readonly ILogger<LicenseRefresher> _logger;
    private readonly CancellationTokenSource _stopping = new();

    private Task? _loop;
    private bool _disposed;

    public LicenseRefresher(ILicenseService license, IOptions<LicensingOptions> options, ILogger<LicenseRefresher> logger)
    {
        _license = license;
        _logger = logger;
        // Zero, negative and over-long intervals are replaced here, before a PeriodicTimer can
        // throw on them.
        Interval = UsableInterval(options.Value.RefreshInterval);
    }

    public bool IsRunning => _loop is { IsCompleted: false };

    internal TimeSpan Interval { get; }

    /// <summary>
    /// Starts the loop once; later calls are no-ops.
    /// </summary>
    public void Start()
    {
        // After disposal the token source is disposed, so starting again would fail; a second call
        // would also start a second loop.
        if (_loop is not null || _disposed)
        {
            return;
        }

        var token = _stopping.Token;
        // Task.Run keeps the first refresh off the caller's thread.
        _loop = Task.Run(() => RunAsync(token));
    }

    /// <summary>
    /// Refreshes once per interval until cancelled.
    /// </summary>
    internal async Task RunAsync(CancellationToken ct)
    {
        using var timer = new PeriodicTimer(Interval);

        try
        {
            while (true)
            {
                // The first refresh runs straight away; the timer only spaces out the refreshes
                // that follow.
                await RefreshOnceAsync(ct);
                // False means the timer was disposed, which ends the loop without an error.
                if (!await timer.WaitForNextTickAsync(ct))
                {
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Host shutting down; nothing to report.
        }
    }

    /// <remarks>
    /// Logs a failed pass so that one failure does not end the loop.
    /// </remarks>
    private async Task RefreshOnceAsync(CancellationToken ct)
    {
        try
        {
            await _license.RefreshAsync(ct);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogWarning(exception, "License refresh pass failed");
        }
    }

    /// <summary>
    /// Falls back to the default when the configured interval is one no timer accepts.
    /// </summary>
    private TimeSpan UsableInterval(TimeSpan configured)
    {
        if (configured > TimeSpan.Zero && configured <= LongestTimerPeriod)
        {
            return configured;
        }

        _logger.LogWarning(
            "Licensing:RefreshInterval is {Configured}, which no timer takes; refreshing every {Default} instead",
            configured,
            LicensingOptions.DefaultRefreshInterval);
        return LicensingOptions.DefaultRefreshInterval;
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling first makes the loop leave its timer wait, so the wait below has a chance to
        // finish.
        await _stopping.CancelAsync();

        if (_loop is not null)
        {
            try
            {
                // Shutdown waits at most three seconds; a loop still running after that is logged
                // and left behind.
                await _loop.WaitAsync(ShutdownTimeout);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("License refresh loop did not shut down within the timeout");
            }
        }

        // The token source is disposed even after a timeout, while the loop may still be holding
        // its token.
        _stopping.Dispose();
    }
}

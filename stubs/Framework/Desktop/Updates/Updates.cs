// Stand-in for outside code (Mythetech.Framework desktop updates): the update service contract, the background
// checker and the startup hook.
using Hermes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Velopack;

namespace Mythetech.Framework.Desktop.Updates;

/// <summary>A newer release found on the feed.</summary>
public sealed record AvailableUpdate(string TargetVersion, string? NotesMarkdown = null);

public interface IUpdateService
{
    /// <summary>False for a program that was not installed by the updater; it can't update itself.</summary>
    bool IsInstalled { get; }

    /// <summary>The update found by the last check, if any.</summary>
    AvailableUpdate? AvailableUpdate { get; }

    /// <summary>Checks the feed; publishes UpdateCheckCompleted, or UpdateCheckFailed on an error.</summary>
    Task CheckForUpdatesAsync();

    /// <summary>The check made when the app starts; does nothing when not installed.</summary>
    Task CheckForUpdatesOnStartupAsync();

    /// <summary>Downloads <see cref="AvailableUpdate"/>, reporting progress in percent; it is applied when the app exits.</summary>
    Task DownloadUpdateAsync(Action<int>? progress = null, CancellationToken ct = default);

    /// <summary>Applies the downloaded update now and restarts the app.</summary>
    void ApplyUpdateAndRestart();
}

/// <summary>Checks for and downloads updates in the background while the app runs, so they apply silently on exit.</summary>
public sealed class AutoUpdateService(IUpdateService updates, ILogger<AutoUpdateService> logger) : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromHours(4);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!updates.IsInstalled)
        {
            logger.LogInformation("Automatic updates are off: this copy was not installed by the updater");
            return;
        }

        using var timer = new PeriodicTimer(Interval);
        try
        {
            // The first check is the startup check the shell makes; this loop covers the hours after it.
            while (await timer.WaitForNextTickAsync(stoppingToken))
            {
                await updates.CheckForUpdatesAsync();
                if (updates.AvailableUpdate is not null)
                {
                    await updates.DownloadUpdateAsync(ct: stoppingToken);
                }
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Background update failed; it is tried again on the next start");
        }
    }
}

/// <summary>Runs the updater's activation step before the window starts.</summary>
public sealed class AutoUpdateStartupHook(IUpdateService updates)
{
    public Task OnStartingAsync(WebViewWindow? window)
    {
        // Handles the installer's hook arguments (and exits for them) and applies an update already downloaded;
        // on a copy that was not installed it does nothing.
        if (updates.IsInstalled)
        {
            VelopackApp.Build().Run();
        }

        return Task.CompletedTask;
    }
}

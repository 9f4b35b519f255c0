// Stand-in for outside code (Mythetech.Framework Velopack updates): IUpdateService over the real Velopack UpdateManager.
// The feed is always a local folder: a configured http(s) address is not contacted; its releases are read from
// ~/.cerberus-updates/<platform> instead.
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Desktop.Updates.Events;
using Mythetech.Framework.Infrastructure.MessageBus;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Mythetech.Framework.Desktop.Updates.Velopack;

public sealed class VelopackUpdateOptions
{
    /// <summary>The release feed: a local folder, or an address (read from the local folder instead).</summary>
    public string? UpdateUrl { get; set; }

    /// <summary>The release channel; null for the one the app was packed with.</summary>
    public string? Channel { get; set; }

    /// <summary>The platform the options were made for, e.g. "linux-x64".</summary>
    public string Platform { get; set; } = VelopackUpdateSource.CurrentPlatform;
}

public static class VelopackUpdateSource
{
    /// <summary>e.g. "linux-x64", "win-x64", "osx-arm64".</summary>
    public static string CurrentPlatform => $"{CurrentChannel}-{RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant()}";

    /// <summary>The updater's default channel for this OS: "win", "osx" or "linux".</summary>
    public static string CurrentChannel => OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux";

    /// <summary>Registers <see cref="VelopackUpdateService"/> as the <see cref="IUpdateService"/>; <paramref name="configure"/>
    /// gets the options, the platform and the default channel.</summary>
    public static IServiceCollection AddVelopackUpdateSource(this IServiceCollection services, Action<VelopackUpdateOptions, string, string> configure)
    {
        var options = new VelopackUpdateOptions();
        configure(options, options.Platform, CurrentChannel);
        services.TryAddSingleton(options);
        services.TryAddSingleton<VelopackUpdateService>();
        services.TryAddSingleton<IUpdateService>(sp => sp.GetRequiredService<VelopackUpdateService>());
        return services;
    }
}

public sealed class VelopackUpdateService : IUpdateService
{
    private readonly IMessageBus _bus;
    private readonly ILogger<VelopackUpdateService> _logger;
    private UpdateInfo? _pending;

    public VelopackUpdateService(VelopackUpdateOptions options, IMessageBus bus, ILogger<VelopackUpdateService> logger)
    {
        _bus = bus;
        _logger = logger;
        FeedPath = LocalFeed(options);
        UpdateManager = new UpdateManager(
            new SimpleFileSource(new DirectoryInfo(FeedPath)),
            new UpdateOptions { ExplicitChannel = string.IsNullOrWhiteSpace(options.Channel) ? null : options.Channel },
            VelopackLocator.CreateDefaultForPlatform());
    }

    public UpdateManager UpdateManager { get; }

    /// <summary>The local folder the releases are read from.</summary>
    public string FeedPath { get; }

    public bool IsInstalled => UpdateManager.IsInstalled;

    public AvailableUpdate? AvailableUpdate { get; private set; }

    public async Task CheckForUpdatesAsync()
    {
        if (!IsInstalled)
        {
            return;
        }

        try
        {
            _pending = await UpdateManager.CheckForUpdatesAsync();
            AvailableUpdate = _pending is { } info
                ? new AvailableUpdate(info.TargetFullRelease.Version.ToString(), info.TargetFullRelease.NotesMarkdown)
                : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Checking {Feed} for updates failed", FeedPath);
            await _bus.PublishAsync(new UpdateCheckFailed(ex));
            return;
        }

        _logger.LogInformation("Update check: {Result}", AvailableUpdate?.TargetVersion ?? "up to date");
        await _bus.PublishAsync(new UpdateCheckCompleted(AvailableUpdate));
    }

    public Task CheckForUpdatesOnStartupAsync() => CheckForUpdatesAsync();

    public async Task DownloadUpdateAsync(Action<int>? progress = null, CancellationToken ct = default)
    {
        if (_pending is { } info)
        {
            await UpdateManager.DownloadUpdatesAsync(info, progress, ct);
        }
    }

    public void ApplyUpdateAndRestart()
    {
        if (UpdateManager.UpdatePendingRestart is { } downloaded)
        {
            UpdateManager.ApplyUpdatesAndRestart(downloaded);
        }
    }

    private string LocalFeed(VelopackUpdateOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.UpdateUrl) && Path.IsPathFullyQualified(options.UpdateUrl))
        {
            return options.UpdateUrl;
        }

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cerberus-updates", options.Platform);
        _logger.LogInformation("Update feed {Url} is read from the local folder {Folder}; no network is used", options.UpdateUrl, folder);
        return folder;
    }
}

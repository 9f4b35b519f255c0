using System.Threading;
using System.Threading.Tasks;
using Cerberus.Core.Agents.Events;
using Cerberus.Core.Licensing.Events;
using Cerberus.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus.Core.Licensing.Services;

/// <summary>
/// Restores the license state from the settings file before any view asks for it.
/// </summary>
/// <remarks>
/// Runs ahead of the agent service hook: the agent limit reads this state, and resolving it first is what keeps
/// an at-limit stored agent from flickering beyond the cap before the shell has even loaded.
///
/// Validation is local and offline; none of it waits on the Platform, which is why startup never slows for a
/// slow network. The background refresh started afterwards is the only thing that ever moves the state on its own.
/// </remarks>
internal sealed class LicenseStartupHook : IAsyncInitializationHook
{
    private readonly IOptions<LicensingOptions> _options;
    private readonly ILicenseService _license;
    private readonly LicenseRefresher _refresher;
    private readonly ISettingsProvider _settingsProvider;
    private readonly LicenseSectionContent _section;
    private readonly IMessageBus _bus;
    private readonly ISmokeTestContext _smoke;
    private readonly ILogger<LicenseStartupHook> _logger;

    public LicenseStartupHook(
        IOptions<LicensingOptions> options,
        ILicenseService license,
        LicenseRefresher refresher,
        ISettingsProvider settings,
        LicenseSectionContent section,
        IMessageBus bus,
        ISmokeTestContext smoke,
        ILogger<LicenseStartupHook> logger)
    {
        _options = options;
        _license = license;
        _refresher = refresher;
        _settingsProvider = settings;
        _section = section;
        _bus = bus;
        _smoke = smoke;
        _logger = logger;
    }

    /// <remarks>Ahead of the agent service hook, for the reason given on the class.</remarks>
    public int Order => 120;

    /// <inheritdoc />
    public string Name => "License";

    /// <inheritdoc />
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Nothing happens unless licensing is enabled in the options.
        if (!_options.Value.Enabled)
        {
            return;
        }

        // The section is shown only while licensing is active.
        _settingsProvider.GetSettings<LicenseSettings>()?.ShowSection(_section.Component);
        // The diagnostics choices are managed in the license section, so the separate diagnostics section is hidden.
        _settingsProvider.GetSettings<DiagnosticsSettings>()?.ShowSection(false);

        // This runs synchronously and reads only local settings.
        var result = _license.ApplyStoredLicense();
        _logger.LogInformation("License: {Status} ({Standing})", result.Status, result.Standing);

        // A smoke run is transient and must never reach out to the Platform, so it stays where it last resolved
        if (!_smoke.IsEnabled)
        {
            // The refresher starts before the events below, but any change it makes later is
            // published on its own.
            _refresher.Start();
        }

        // Published even when the stored state resolved to nothing new, so views that loaded early
        // read the resolved Current.
        await _bus.PublishAsync(new LicenseChangedEvent());

        // Companions read Current when they prime and do not subscribe, so the final limit has to be said
        // after the last change of mind rather than left to one of them asking at the right time.
        await _bus.PublishAsync(new AgentLimitChangedEvent());
    }
}

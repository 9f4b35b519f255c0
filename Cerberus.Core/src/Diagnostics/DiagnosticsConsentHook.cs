using Cerberus.Core.Settings;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Diagnostics;

/// <summary>
/// Applies diagnostics consent from the persisted diagnostics settings during
/// initialization, so nothing transmits under a stale switch.
/// </summary>
internal sealed class DiagnosticsConsentHook(ISettingsProvider settings, DiagnosticsConsent consent)
    : IAsyncInitializationHook
{
    /// <summary>
    /// The hook runs in Order position 150 among the initialization hooks, so a hook that sends
    /// anything has to come later.
    /// </summary>
    public int Order => 150;

    public string Name => "Diagnostics";

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Consent is applied from the saved settings before the rest of the session runs, so the
        // switches never sit at their defaults.
        consent.Apply(settings.GetSettings<DiagnosticsSettings>());
        return Task.CompletedTask;
    }
}

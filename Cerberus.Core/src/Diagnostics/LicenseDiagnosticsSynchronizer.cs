using Cerberus.Core.Licensing.Events;
using Cerberus.Core.Settings;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Diagnostics;

/// <summary>
/// Re-applies diagnostics consent when the license changes, so revoking it stops
/// every form of diagnostics transmission at once rather than leaving the last
/// plan's diagnostics on.
/// </summary>
internal sealed class LicenseDiagnosticsSynchronizer(
    DiagnosticsConsent consent,
    ISettingsProvider settings)
    : IConsumer<LicenseChangedEvent>
{
    public Task Consume(LicenseChangedEvent message)
    {
        // A license event carries no settings, so the stored diagnostics settings are read again
        // and gated by the new license.
        consent.Apply(settings.GetSettings<DiagnosticsSettings>());
        return Task.CompletedTask;
    }
}

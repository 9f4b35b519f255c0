using Cerberus.Core.Settings;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings.Events;

namespace Cerberus.Core.Diagnostics;

/// <summary>
/// Keeps the telemetry switch in step with the Diagnostics preference for the whole
/// session, so the toggle takes effect the moment it is saved.
/// </summary>
internal sealed class DiagnosticsConsentSynchronizer(DiagnosticsConsent consent)
    : IConsumer<SettingsModelChanged<DiagnosticsSettings>>
{
    public Task Consume(SettingsModelChanged<DiagnosticsSettings> message)
    {
        // The changed model carries the new settings, so they are applied as is with no reread
        // from the provider.
        consent.Apply(message.Settings);
        return Task.CompletedTask;
    }
}

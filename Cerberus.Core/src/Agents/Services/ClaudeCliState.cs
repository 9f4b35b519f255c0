/*
 * Holds the last probed Claude CLI status, re-probing on request and whenever provider settings
 * change, then awaits each StatusChanged handler in turn. The terminal command is rebuilt on every
 * read from the current path override and the last status.
 */
using Cerberus.Core.ModelRoles;
using Mythetech.Agents.Protocols.ClaudeCode;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Settings.Events;

namespace Cerberus.Core.Agents.Services;

internal sealed class ClaudeCliState(IClaudeCliStatusProvider provider, ISettingsProvider settingsProvider)
    : IClaudeCliState, IConsumer<SettingsModelChanged<ProviderSettings>>
{
    public ClaudeCliStatus? Status { get; private set; }

    public string TerminalCommand =>
        ClaudeTerminalCommand.For(
            settingsProvider.GetSettings<ProviderSettings>()?.CliPathOverride,
            Status,
            OperatingSystem.IsWindows());

    public event Func<Task>? StatusChanged;

    public async Task<ClaudeCliStatus> CheckAsync(CancellationToken ct = default)
    {
        var configured = settingsProvider.GetSettings<ProviderSettings>()?.CliPathOverride;
        // A blank or whitespace override is passed as null, meaning none.
        var status = await provider.GetStatusAsync(string.IsNullOrWhiteSpace(configured) ? null : configured, ct);
        Status = status;
        await NotifyStatusChangedAsync();
        return status;
    }

    private async Task NotifyStatusChangedAsync()
    {
        if (StatusChanged is null)
        {
            return;
        }
        // Handlers are awaited one at a time, so one that throws stops the rest and fails
        // CheckAsync.
        foreach (var handler in StatusChanged.GetInvocationList().Cast<Func<Task>>())
        {
            await handler();
        }
    }

    public async Task Consume(SettingsModelChanged<ProviderSettings> message) => await CheckAsync();
}

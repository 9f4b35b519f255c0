using System.Text.Json;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.ModelRoles.Services;

/// <summary>
/// Carries the Claude Code CLI path and the local endpoint forward from the settings they
/// once lived under to <see cref="ProviderSettings"/>.
/// </summary>
internal sealed class ProviderSettingsMigrationHook : IAsyncInitializationHook
{
    private readonly ISettingsStorage _storage;
    private readonly ISettingsProvider _settings;

    /// <summary>The section the CLI path was saved under.</summary>
    private const string ClaudeCodeSection = "ClaudeCode";

    /// <summary>The section the local endpoint was saved under.</summary>
    private const string ModelsSection = "Models";

    public ProviderSettingsMigrationHook(ISettingsStorage storage, ISettingsProvider settings)
    {
        _storage = storage;
        _settings = settings;
    }

    /// <summary>
    /// Runs at order 50 relative to the other initialization hooks.
    /// </summary>
    public int Order => 50;

    public string Name => "Provider settings";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Without the host's providers section there is nothing to carry the values into.
        var providers = _settings.GetSettings<ProviderSettings>();
        if (providers is null)
        {
            return;
        }

        // Once that section has been saved it is the authority, and anything still under the
        // old keys is stale.
        if (await _storage.LoadSettingsAsync("Providers") is not null)
        {
            return;
        }

        // A saved value wins over the current one; a key that is missing, blank or not a string
        // leaves the current value in place.
        var cliPath = await ReadSavedAsync(ClaudeCodeSection, "CliPathOverride");
        var endpoint = await ReadSavedAsync(ModelsSection, "LocalEndpoint");
        // Neither old key holds anything, so nothing is marked dirty and nothing is written.
        if (cliPath is null && endpoint is null)
        {
            return;
        }

        providers.CliPathOverride = cliPath ?? providers.CliPathOverride;
        providers.LocalEndpoint = endpoint ?? providers.LocalEndpoint;

        // Without this the copy is never written, and every run re-reads the old section.
        providers.MarkDirty();
        await _settings.NotifySettingsChangedAsync(providers);
    }

    /// <summary>Reads one key from a saved section, skipping absent and blank values.</summary>
    private async Task<string?> ReadSavedAsync(string settingsId, string property)
    {
        var json = await _storage.LoadSettingsAsync(settingsId);
        if (json is null)
        {
            return null;
        }

        // A corrupt old section is treated the same as an absent one, so startup carries on.
        try
        {
            using var document = JsonDocument.Parse(json);
            return document.RootElement.TryGetProperty(property, out var value)
                   && value.ValueKind == JsonValueKind.String
                   && value.GetString() is { } text
                   && !string.IsNullOrWhiteSpace(text)
                ? text
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

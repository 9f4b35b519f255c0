using System.Text.Json;
using Cerberus.Core.ModelRoles;
using Mythetech.Agents;
using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Agents.Services;

/// <summary>
/// Turns a saved single <c>Model</c> value into a chain in <see cref="AgentSettings.Models"/>
/// at startup, when the saved settings hold no chain yet.
/// </summary>
/// <remarks>
/// <para>
/// The raw saved blob is read here, so <see cref="AgentSettings"/> has no <c>Model</c> property.
/// </para>
/// <para>
/// A malformed blob, a blob that already holds <c>Models</c>, or an empty value is left alone.
/// </para>
/// </remarks>
internal sealed class AgentChainMigrationHook(ISettingsStorage storage, ISettingsProvider settings)
    : IAsyncInitializationHook
{
    public int Order => 60;

    public string Name => "Agent models";

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Runs before the user can edit settings; with no registered settings or no saved blob
        // there is nothing to migrate.
        if (settings.GetSettings<AgentSettings>() is not { } agents)
            return;

        if (await storage.LoadSettingsAsync(agents.SettingsId) is not { } json)
            return;

        if (SavedModel(json) is not { } saved)
            return;

        // The old single value only ever named a Claude Code model, so it is resolved under that
        // provider.
        agents.Models = AgentSettings.ChainOf(AgentModels.Resolve(AgentModelProvider.ClaudeCode, saved));
    }

    private const string SavedModelProperty = "Model";

    private static string? SavedModel(string json)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            // A blob that already has Models is never rewritten, so the migration runs in effect
            // once and never overrides a saved chain.
            if (!document.RootElement.TryGetProperty(nameof(AgentSettings.Models), out _)
                && document.RootElement.TryGetProperty(SavedModelProperty, out JsonElement element)
                && element.ValueKind == JsonValueKind.String
                && element.GetString() is { } saved
                && !string.IsNullOrWhiteSpace(saved))
                return saved;
        }
        catch (JsonException)
        {
            // A malformed blob counts as nothing to migrate rather than failing startup.
            return null;
        }

        return null;
    }
}

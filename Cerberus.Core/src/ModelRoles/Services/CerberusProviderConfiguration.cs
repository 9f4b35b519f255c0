/*
 * Hands the agent library its provider details on each call, with nothing cached here: API keys
 * come from the keychain store, and the local endpoint and CLI path are read from the current
 * ProviderSettings.
 */
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.ModelRoles.Services;

/// <summary>The agent library's view of Cerberus's preferences: keys from the keychain, endpoints and the
/// CLI path from the settings page.</summary>
internal sealed class CerberusProviderConfiguration(
    IApiKeyStore keys,
    ISettingsProvider settings) : IAgentProviderConfiguration
{
    /// <summary>
    /// Only OpenAI and Anthropic have keychain entries; every other provider gets null.
    /// </summary>
    public Task<string?> GetApiKeyAsync(AgentModelProvider provider, CancellationToken ct = default) =>
        provider switch
        {
            AgentModelProvider.OpenAI => keys.GetKeyAsync(ApiKeyProvider.OpenAI, ct),
            AgentModelProvider.Anthropic => keys.GetKeyAsync(ApiKeyProvider.Anthropic, ct),
            _ => Task.FromResult<string?>(null)
        };

    public Task<Uri> GetLocalEndpointAsync(CancellationToken ct = default)
    {
        var bare = settings.GetSettings<ProviderSettings>()?.LocalEndpoint;
        // The saved endpoint is used only when it is an absolute http or https address; an empty
        // value, a relative path such as "/v1" or an ftp address falls back to
        // LocalModelDefaults.Endpoint.
        return Task.FromResult(Uri.TryCreate(bare, UriKind.Absolute, out var uri)
                               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : LocalModelDefaults.Endpoint);
    }

    public Task<string?> GetClaudeCliPathAsync(CancellationToken ct = default)
    {
        var path = settings.GetSettings<ProviderSettings>()?.CliPathOverride;
        // An empty or whitespace override becomes null, leaving the CLI to be found without it.
        return Task.FromResult(string.IsNullOrWhiteSpace(path) ? null : path);
    }
}

/*
 * Turns each provider's raw state into a ProviderStatus carrying a kind, a state and a line of
 * detail text. Claude Code is read from the CLI state's current status on each property get, with
 * no await. API-key and local statuses are fetched fresh on each call, from the key store and from
 * local model discovery plus the configured endpoint. Nothing is cached between calls.
 */
using Cerberus.Core.Agents;
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Cerberus.Core.ModelRoles.Services;

/// <summary>
/// Reads each provider's status behind one interface.
/// </summary>
internal sealed class ProviderStatuses : IProviderStatuses
{
    private readonly IClaudeCliState _cli;
    private readonly IApiKeyStore _keys;
    private readonly ILocalModelDiscovery _localModels;
    private readonly IAgentProviderConfiguration _configuration;

    public ProviderStatuses(
        IClaudeCliState cli,
        IApiKeyStore keys,
        ILocalModelDiscovery localModels,
        IAgentProviderConfiguration configuration)
    {
        _cli = cli;
        _keys = keys;
        _localModels = localModels;
        _configuration = configuration;
    }

    public ProviderStatus ClaudeCode
    {
        get
        {
            var status = _cli.Status;
            // A null status means the CLI has not been checked yet, so Checking is reported rather
            // than Unavailable.
            if (status is null)
            {
                return new ProviderStatus(ProviderKind.ClaudeCode, ProviderState.Checking, "Checking");
            }

            if (status.Ready)
            {
                return new ProviderStatus(ProviderKind.ClaudeCode, ProviderState.Ready, ReadyDetail(status));
            }

            // A CLI that is not ready is told apart by whether it is installed: installed but not
            // ready reads as not logged in.
            return status.Installed
                ? new ProviderStatus(ProviderKind.ClaudeCode, ProviderState.Unavailable, "Installed but not logged in")
                : new ProviderStatus(ProviderKind.ClaudeCode, ProviderState.Unavailable, "Not found");
        }
    }

    public async Task<ProviderStatus> GetApiKeyStatusAsync(ApiKeyProvider provider, CancellationToken ct = default)
    {
        // Every provider other than OpenAI is reported under the Anthropic kind.
        var kind = provider == ApiKeyProvider.OpenAI ? ProviderKind.OpenAI : ProviderKind.Anthropic;
        return await _keys.HasKeyAsync(provider, ct)
            ? new ProviderStatus(kind, ProviderState.Ready, "Key saved")
            : new ProviderStatus(kind, ProviderState.NotSetUp, "No key set");
    }

    public async Task<ProviderStatus> GetLocalStatusAsync(CancellationToken ct = default)
    {
        var endpoint = await _configuration.GetLocalEndpointAsync(ct);
        var models = await _localModels.ListAsync(ct);

        // The count picks the wording: zero models counts as no server answering, one gives "1
        // model at …", and three give "3 models at …".
        return models.Count switch
        {
            0 => new ProviderStatus(ProviderKind.Local, ProviderState.NotSetUp, $"No server answered at {endpoint}"),
            1 => new ProviderStatus(ProviderKind.Local, ProviderState.Ready, $"1 model at {endpoint}"),
            _ => new ProviderStatus(ProviderKind.Local, ProviderState.Ready, $"{models.Count} models at {endpoint}")
        };
    }

    /// <summary>Describes a ready CLI, such as "Version 2.1.152, logged in with Claude account".</summary>
    private static string ReadyDetail(ClaudeCliStatus status)
    {
        var auth = string.IsNullOrWhiteSpace(status.AuthMethod)
            ? "logged in"
            : $"logged in with {status.AuthMethod}";

        // A blank part is dropped: version "2.1" with no auth method gives "Version 2.1, logged
        // in", and with neither it gives "Ready, logged in".
        return string.IsNullOrWhiteSpace(status.Version) ? $"Ready, {auth}" : $"Version {status.Version}, {auth}";
    }
}

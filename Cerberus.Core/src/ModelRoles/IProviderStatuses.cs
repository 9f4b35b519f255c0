using Mythetech.Agents.Models;

namespace Cerberus.Core.ModelRoles;

public enum ProviderKind
{
    ClaudeCode,
    Anthropic,
    OpenAI,
    /// <summary>
    /// Kept apart from ApiKeyProvider: ClaudeCode and Local have no key in the store.
    /// </summary>
    Local,
}

public enum ProviderState
{
    /// <summary>A check is still in flight. Shown as "checking", never as unavailable.</summary>
    Checking,
    Ready,
    /// <summary>
    /// Distinct from Unavailable: nothing is configured yet, as opposed to configured but unable to
    /// run.
    /// </summary>
    NotSetUp,
    Unavailable,
}

/// <summary>
/// This machine's answer to "can it do work right now" — the automatic, never-edited
/// half of the provider model, kept apart from the human's API keys.
///
/// The two facts are independent: a saved key says nothing about whether this machine
/// can do that work, and Claude Code may be installed with no key behind it.
/// </summary>
public interface IProviderStatuses
{
    /// <summary>Whether Claude Code can run on this machine.</summary>
    ProviderStatus ClaudeCode { get; }

    /// <summary>Refreshes on every call — a key can be saved between opens.</summary>
    Task<ProviderStatus> GetApiKeyStatusAsync(ApiKeyProvider provider, CancellationToken ct = default);

    /// <summary>
    /// Local has no key to look up, so it takes no provider argument.
    /// </summary>
    Task<ProviderStatus> GetLocalStatusAsync(CancellationToken ct = default);
}

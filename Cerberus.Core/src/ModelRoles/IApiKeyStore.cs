namespace Cerberus.Core.ModelRoles;

public enum ApiKeyProvider
{
    Anthropic,
    OpenAI,
}

/// <summary>
/// Provider API keys kept in the OS secret store, one per provider. A workspace
/// points at a provider by naming it; the key lives here so it never lands in a file
/// that could be committed.
/// </summary>
public interface IApiKeyStore
{
    /// <summary>
    /// Answers presence only; a saved key says nothing about whether the provider can run on this
    /// machine.
    /// </summary>
    Task<bool> HasKeyAsync(ApiKeyProvider provider, CancellationToken ct = default);

    /// <summary>
    /// Keys are held per provider, so one ApiKeyProvider value maps to at most one key.
    /// </summary>
    Task<string> GetKeyAsync(ApiKeyProvider provider, CancellationToken ct = default);

    /// <summary>Replaces any existing key. Empty on success, an error message otherwise.</summary>
    Task<string> SaveAsync(ApiKeyProvider provider, string key, CancellationToken ct = default);

    /// <summary>
    /// Same return shape as SaveAsync: empty on success, an error message otherwise.
    /// </summary>
    Task<string> RemoveAsync(ApiKeyProvider provider, CancellationToken ct = default);
}

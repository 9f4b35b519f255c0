/*
 * Keeps each provider's API key in the keychain through the secret reader and writer, and
 * remembers only whether a key exists, never its value. HasKeyAsync fills that memory from one
 * read on first ask. SaveAsync and RemoveAsync both go through WriteAsync, which updates the
 * memory and publishes ApiKeysChangedEvent only after the keychain accepts the change. A failed
 * read is logged and becomes null, a failed write becomes a message, and cancellation passes
 * through.
 */
using System.Collections.Concurrent;
using Cerberus.Core.ModelRoles.Events;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Secrets;

namespace Cerberus.Core.ModelRoles.Services;

/// <summary>One provider's key, in the operating system's keychain and nowhere else. The names match
/// the platform apps whose flows these are copied from, so a key already saved there is
/// found here without asking for it again.</summary>
internal sealed class ApiKeyStore(
    ISecretManager reader,
    ISecretWriter writer,
    IMessageBus bus,
    ILogger<ApiKeyStore> logger) : IApiKeyStore
{
    /// <summary>
    /// Holds presence per provider, set on first lookup or after a successful write; the key text
    /// itself is read fresh each time.
    /// </summary>
    private readonly ConcurrentDictionary<ApiKeyProvider, bool> _saved = new();

    public async Task<bool> HasKeyAsync(ApiKeyProvider provider, CancellationToken ct = default)
    {
        if (_saved.TryGetValue(provider, out var saved))
        {
            return saved;
        }

        // On a miss the keychain is read and the answer kept, so later calls skip the keychain
        // until a save or remove changes it.
        return _saved[provider] = await GetKeyAsync(provider, ct) is not null;
    }

    public async Task<string?> GetKeyAsync(ApiKeyProvider provider, CancellationToken ct = default)
    {
        try
        {
            var result = await reader.GetSecretAsync(KeyFor(provider), ct);
            // A failed result, a missing value or a whitespace-only key all count as no key.
            return result is not null && result.Success && result.Value?.Value is { } key
                   && !string.IsNullOrWhiteSpace(key)
                ? key
                : null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "The {Provider} API key could not be read from the keychain", provider);
            return null;
        }
    }

    /// <summary>
    /// The key is trimmed before it is written, so spaces or newlines around a pasted key are not
    /// stored.
    /// </summary>
    public Task<string?> SaveAsync(ApiKeyProvider provider, string key, CancellationToken ct = default) =>
        WriteAsync(provider, saved: true, () => writer.SetSecretAsync(KeyFor(provider), key.Trim(), ct));

    public Task<string?> RemoveAsync(ApiKeyProvider provider, CancellationToken ct = default) =>
        WriteAsync(provider, saved: false, () => writer.DeleteSecretAsync(KeyFor(provider), ct));

    private async Task<string?> WriteAsync(
        ApiKeyProvider provider,
        bool saved,
        Func<Task<SecretOperationResult>> write)
    {
        try
        {
            var result = await write();
            // The return is null on success, otherwise a message the caller can show.
            if (!result.Success)
            {
                return result.ErrorMessage ?? "The keychain refused the change.";
            }

            // The cache and the event follow only an accepted write, so a refused change leaves
            // HasKeyAsync's answer as it was.
            _saved[provider] = saved;
            await bus.PublishAsync(new ApiKeysChangedEvent(provider));
            return null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            logger.LogWarning(e, "The {Provider} API key could not be changed in the keychain", provider);
            return e.Message;
        }
    }

    /// <summary>
    /// Any provider other than Anthropic maps to the OpenAI key name.
    /// </summary>
    internal static string KeyFor(ApiKeyProvider provider) => provider switch
    {
        ApiKeyProvider.Anthropic => "anthropic-api-key",
        _ => "openai-api-key"
    };
}

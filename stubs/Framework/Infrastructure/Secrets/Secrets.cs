// Stand-in for outside code (Mythetech.Framework secrets; the OS keychain's part): a JSON file readable by the user alone.
using System.Text.Json;

namespace Mythetech.Framework.Infrastructure.Secrets;

public sealed record Secret(string Key, string Value);

public sealed record SecretOperationResult(bool Success, string? ErrorMessage = null, Secret? Value = null)
{
    public static SecretOperationResult Ok(Secret? value = null) => new(true, null, value);
    public static SecretOperationResult Fail(string message) => new(false, message);
}

public interface ISecretManager
{
    /// <summary>A missing key is a success with no <see cref="SecretOperationResult.Value"/>.</summary>
    Task<SecretOperationResult> GetSecretAsync(string key, CancellationToken cancellationToken = default);
}

public interface ISecretWriter
{
    Task<SecretOperationResult> SetSecretAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<SecretOperationResult> DeleteSecretAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>Keeps secrets in one JSON file whose mode is 0600 (owner read/write only).</summary>
public sealed class FileSecretStore(string path) : ISecretManager, ISecretWriter
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public string FilePath { get; } = path;

    /// <summary><c>~/.config/&lt;appName&gt;/secrets.json</c>, resolved from the profile folder (HOME).</summary>
    public static FileSecretStore ForApp(string appName) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), ".config", appName, "secrets.json"));

    public Task<SecretOperationResult> GetSecretAsync(string key, CancellationToken cancellationToken = default) =>
        Locked(cancellationToken, secrets => SecretOperationResult.Ok(secrets.TryGetValue(key, out var v) ? new Secret(key, v) : null), write: false);

    public Task<SecretOperationResult> SetSecretAsync(string key, string value, CancellationToken cancellationToken = default) =>
        Locked(cancellationToken, secrets => { secrets[key] = value; return SecretOperationResult.Ok(new Secret(key, value)); }, write: true);

    public Task<SecretOperationResult> DeleteSecretAsync(string key, CancellationToken cancellationToken = default) =>
        Locked(cancellationToken, secrets => { secrets.Remove(key); return SecretOperationResult.Ok(); }, write: true);

    private async Task<SecretOperationResult> Locked(CancellationToken ct, Func<Dictionary<string, string>, SecretOperationResult> action, bool write)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var secrets = File.Exists(FilePath)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(FilePath, ct)) ?? []
                : [];
            var result = action(secrets);
            if (write) Save(secrets);
            return result;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return SecretOperationResult.Fail(ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    private void Save(Dictionary<string, string> secrets)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var stream = new FileStream(temp, options)) JsonSerializer.Serialize(stream, secrets);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(temp, FilePath, overwrite: true);
    }
}

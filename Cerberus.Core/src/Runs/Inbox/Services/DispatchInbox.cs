using System.Text.Json;

namespace Cerberus.Core.Runs.Inbox.Services;

/// <summary>
/// What was asked, what the app did about it.
///
/// Requests:  the agent writes to requests/, then renames to requests/&lt;id&gt;.json.
/// Claiming:  the app renames it to claimed/ (claimed/&lt;id&gt;.json). One rename decides the
///            race: no request is answered twice, however events and the startup scan overlap.
/// Result:    the app writes results/&lt;id&gt;.tmp and renames it to results/&lt;id&gt;.json.
/// </summary>
public sealed class DispatchInbox(Storage.StoragePaths paths) : IDispatchInbox
{
    private string Requests => Path.Combine(paths.DispatchInbox, "requests");

    private string Claimed => Path.Combine(paths.DispatchInbox, "claimed");

    private string Results => Path.Combine(paths.DispatchInbox, "results");

    public async Task WriteRequestAsync(DispatchRequest request, CancellationToken ct = default) =>
        await WriteAtomicAsync(Requests, request.Id, request, ct);

    public bool TryWithdraw(Guid id)
    {
        // Sidelined under a .tmp name rather than deleted in place, so the claim rename and this
        // one race on the same file and only one can win.
        string sidelined = Path.Combine(Requests, id.ToString("D") + ".withdrawn.tmp");

        try
        {
            // If the app claimed it first the source is gone and this throws; if it succeeds, no
            // scan can claim it any more.
            File.Move(PathFor(Requests, id), sidelined, overwrite: false);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The app has already taken it, and gets the confirmation.
            return false;
        }

        // Only removal is left to do; a failed delete is later swept by RemoveExpired as a stale
        // .tmp.
        TryDelete(sidelined);
        return true;
    }

    public async Task<IReadOnlyList<DispatchRequest>> PendingAsync(CancellationToken ct = default)
    {
        var pending = new List<DispatchRequest>();
        if (!Directory.Exists(Requests))
        {
            return pending;
        }

        // Only finished .json requests are listed; half-written .tmp files and sidelined
        // withdrawals never match.
        foreach (string file in Directory.EnumerateFiles(Requests, "*" + Extension))
        {
            // A request that will not parse is the agent's problem to sort out: it never
            // appears as answered, so its own watch times out loudly instead of going quiet.
            var request = await TryReadAsync<DispatchRequest>(file, ct);
            if (request is not null)
            {
                pending.Add(request);
            }
        }

        return pending;
    }

    public bool TryClaim(Guid id)
    {
        try
        {
            EnsureFolders();
            // overwrite: false makes the move fail when the request is gone or already claimed, so
            // exactly one caller gets true.
            File.Move(PathFor(Requests, id), PathFor(Claimed, id), overwrite: false);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Another host, or a repeated scan, got there first.
            return false;
        }
    }

    public async Task WriteResultAsync(Guid id, DispatchResult result, CancellationToken ct = default)
    {
        // The answer is published before the claim is removed, so a crash in between leaves a
        // claim that expiry clears rather than a lost answer.
        await WriteAtomicAsync(Results, id, result, ct);

        try
        {
            File.Delete(PathFor(Claimed, id));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public async Task<DispatchResult?> ReadResultAsync(Guid id, CancellationToken ct = default)
    {
        string file = PathFor(Results, id);
        // Null covers both "not answered yet" and an unreadable file; the caller keeps polling
        // either way.
        var result = await TryReadAsync<DispatchResult>(file, ct);
        if (result is null)
        {
            return null;
        }

        try
        {
            // Reading consumes the answer; a second read of the same id returns null.
            File.Delete(file);
        }
        catch (IOException)
        {
        }

        return result;
    }

    public void RemoveExpired(TimeSpan age)
    {
        // With the watcher's ten minutes, a request created at 12:00 is removed by the first scan
        // after 12:10.
        DateTime cutoff = DateTime.UtcNow - age;

        // A request's age is the one it recorded, not when someone last touched the file.
        foreach (string file in FilesIn(Requests, "*" + Extension))
        {
            DateTime? createdAt = ReadCreatedAt(file);
            // An unreadable request falls back to its write time, so it still ages out instead of
            // staying forever.
            if ((createdAt ?? File.GetLastWriteTimeUtc(file)) < cutoff)
            {
                TryDelete(file);
            }
        }

        foreach (string folder in (string[])[Requests, Claimed, Results])
        {
            // In requests only .tmp leftovers are swept by write time; its .json files were judged
            // by CreatedAt above.
            foreach (string file in FilesIn(folder, folder == Requests ? "*.tmp" : "*"))
            {
                if (File.GetLastWriteTimeUtc(file) < cutoff)
                {
                    TryDelete(file);
                }
            }
        }
    }

    private static DateTime? ReadCreatedAt(string file)
    {
        try
        {
            return JsonSerializer.Deserialize<DispatchRequest>(File.ReadAllText(file), Json)?.CreatedAt.ToUniversalTime();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static IEnumerable<string> FilesIn(string folder, string pattern) =>
        Directory.Exists(folder) ? Directory.EnumerateFiles(folder, pattern).ToList() : [];

    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Removal is hygiene. A failure here never fails the request behind it.
        }
    }

    private static string PathFor(string folder, Guid id) => Path.Combine(folder, id.ToString("D") + Extension);

    private async Task WriteAtomicAsync<T>(string folder, Guid id, T value, CancellationToken ct)
    {
        EnsureFolders();

        // The temp name shares the id, so two writes for one id collide here rather than producing
        // two answers.
        string temp = Path.Combine(folder, id.ToString("D") + ".tmp");
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(value, Json), ct);
        // Readers only ever see the .json name after the rename, never a partly written file; a
        // second write for the same id throws.
        File.Move(temp, PathFor(folder, id), overwrite: false);
    }

    private static async Task<T?> TryReadAsync<T>(string path, CancellationToken ct)
        where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, ct), Json);
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    // The inbox folders are user-only on Unix; a Windows profile already keeps its own.
    public void EnsureFolders()
    {
        foreach (string folder in (string[])[paths.DispatchInbox, Requests, Claimed, Results])
        {
            if (OperatingSystem.IsWindows())
            {
                Directory.CreateDirectory(folder);
            }
            else
            {
                Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                // Set again explicitly because CreateDirectory leaves an existing folder's mode as
                // it was, and a new one's mode is filtered by umask.
                File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }
    }

    private const string Extension = ".json";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}

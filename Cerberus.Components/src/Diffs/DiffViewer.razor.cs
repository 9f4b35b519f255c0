using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Diffs;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Components.Buttons;

namespace Cerberus.Components.Diffs;

/// <summary>
/// Renders a worktree's changes the way a code review tool does: a file list on the left and
/// that file's patch on the right. Uses <see cref="IDiffService"/>, so consumers pass a
/// <see cref="DiffRequest"/> rather than a path or a collector.
/// </summary>
public partial class DiffViewer : ComponentBase
{
    private readonly Dictionary<DiffFile, FilePatch> _patches = new();

    private readonly Dictionary<DiffFile, string> _patchErrors = new();

    private DiffRequest? _loadedRequest;

    private DiffSummary? _summary;

    private DiffFile? _selected;

    private string? _error;

    private bool _loading;

    /// <summary>Bumped on every load so a slow repository scan can't overwrite a fresher one.</summary>
    private int _loadGeneration;

    [Parameter]
    public DiffRequest? Request { get; set; }

    [Inject]
    private IDiffService DiffService { get; set; } = null!;

    [Inject]
    private ILogger<DiffViewer> Logger { get; set; } = null!;

    /// <summary>
    /// Reloads only when the request differs from the last one loaded, so re-rendering with the
    /// same request keeps selection and patches.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (Request is null || Request == _loadedRequest)
            return;

        _loadedRequest = Request;
        _summary = null;
        _selected = null;

        await LoadAsync();
    }

    private async Task RefreshAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        if (Request is not { } request)
            return;

        // Any newer load bumps the counter, and this call checks it after the await to drop a
        // stale result.
        var generation = ++_loadGeneration;
        // Captured before the await so a refresh can reselect the same path in the new summary.
        var previousPath = _selected?.Path;

        _loading = true;
        _error = null;
        // Patches are keyed by DiffFile from the old summary, so they are dropped on every load.
        _patches.Clear();
        _patchErrors.Clear();

        DiffSummary? summary = null;
        string? error = null;

        try
        {
            summary = await DiffService.GetSummaryAsync(request);
        }
        catch (DiffUnavailableException ex)
        {
            error = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError(ex, "Reading the changes in {Repository} failed", request.RepositoryPath);
            error = $"Something went wrong reading these changes: {ex.Message}";
        }

        // A stale load returns without clearing _loading; the newer load owns that flag.
        if (generation != _loadGeneration)
            return;

        _loading = false;
        _summary = summary;
        _error = error;

        if (summary is { Files.Count: > 0 })
        {
            // Keep the same file selected across a refresh.
            var next = summary.Files.FirstOrDefault(file => file.Path == previousPath) ?? summary.Files[0];
            await SelectAsync(next);
        }
        else
        {
            _selected = null;
        }
    }

    /// <summary>
    /// Patch state is keyed per file; a file is fetched at most once per summary, whether it
    /// succeeded or failed.
    /// </summary>
    private async Task SelectAsync(DiffFile file)
    {
        _selected = file;

        // Clicking a file whose patch is already here needs no work.
        if (_summary is not { } summary || _patches.ContainsKey(file) || _patchErrors.ContainsKey(file))
            return;

        // Show the spinner now; patches are read per file so the whole tree never blocks on one.
        StateHasChanged();

        FilePatch? patch = null;
        string? error = null;

        try
        {
            patch = await DiffService.GetFilePatchAsync(summary, file);
        }
        catch (DiffUnavailableException ex)
        {
            Logger.LogDebug(ex, "No patch for {Path}", file.Path);
            error = ex.Message;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogError(ex, "Reading the patch for {Path} failed", file.Path);
            error = $"Something went wrong reading this file: {ex.Message}";
        }

        // The summary may have been reloaded while this was running.
        if (!ReferenceEquals(summary, _summary))
            return;

        if (patch is not null)
            _patches[file] = patch;
        else
            _patchErrors[file] = error!;
    }

    private static string FilesChanged(DiffSummary summary) => summary.Files.Count == 1
        ? "1 file changed"
        : $"{summary.Files.Count} files changed";

    /// <summary>
    /// Picks wording by count: 0 and 1 get their own phrasing, anything else is pluralised.
    /// </summary>
    private static string CommitsAhead(DiffSummary summary) => summary.CommitsAhead switch
    {
        0 => $"No commits ahead of {summary.Request.BaseRef}",
        1 => $"1 commit ahead of {summary.Request.BaseRef}",
        var ahead => $"{ahead} commits ahead of {summary.Request.BaseRef}"
    };
}

using Cerberus.Components.Theme;
using Cerberus.Core.Plans.Events;
using Cerberus.Core.Tasks.Events;
using Cerberus.Components.Shared.Commands;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Mythetech.Framework.Infrastructure.MessageBus;
using PSC.Blazor.Components.MarkdownEditor;

namespace Cerberus.Components.Shared;

/// <summary>
/// An editable markdown document — source editor plus rendered view, with
/// one toggle between them.
/// </summary>
/// <remarks>
/// <para>
/// The editor stays mounted across Source/Rendered flips: it is only hidden
/// via CSS, so switching views never rebuilds its DOM or loses undo history
/// and caret position mid-edit.
/// </para>
/// <para>
/// Save writes plain UTF-8 with no normalisation, so the source stays
/// untouched byte for byte.
/// </para>
/// </remarks>
public partial class MarkdownDocumentEditor : ComponentBase, IConsumer<PlanFileChangedEvent>,
    IConsumer<TaskFileChangedEvent>, IConsumer<SaveDocument>, IConsumer<ReloadDocument>,
    IConsumer<ToggleMarkdownView>, IAsyncDisposable
{
    /// <summary>
    /// Kept so ReloadFromDiskAsync can push new text into the already-mounted editor instead of
    /// rebuilding it.
    /// </summary>
    private MarkdownEditor? _markdownEditor;
    private string _content = string.Empty;
    /// <summary>
    /// Baseline for HasUnsavedChanges; it is set only from a completed read or write, never from
    /// typing.
    /// </summary>
    private string _lastSavedContent = string.Empty;
    private string? _loadedFilePath;
    /// <summary>
    /// Set only while edits are unsaved and the disk differs from the last saved text; cleared by
    /// any reload or save.
    /// </summary>
    private bool _changedOnDisk;

    /// <summary>Document title shown in the header.</summary>
    [Parameter] public string Title { get; set; } = string.Empty;

    [Parameter] public string Icon { get; set; } = CerberusIcons.Markdown;
    [Parameter] public string Placeholder { get; set; } = "Start typing...";

    /// <summary>
    /// Absolute path of the file being edited. File-changed events for this
    /// path pull in external changes.
    /// </summary>
    [Parameter] public string? FilePath { get; set; }

    /// <summary>
    /// Which kind of document this is, as registered with the open-document state.
    /// </summary>
    [Parameter] public DocumentKind Kind { get; set; }

    /// <summary>Extra header controls (e.g. run/version actions for plans).</summary>
    [Parameter] public RenderFragment? HeaderActions { get; set; }

    /// <summary>Raised after a successful save.</summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    [Inject] private MarkdownViewState ViewState { get; set; } = default!;
    [Inject] private OpenDocumentState Documents { get; set; } = default!;
    [Inject] private IMessageBus MessageBus { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private ILogger<MarkdownDocumentEditor> Logger { get; set; } = default!;

    public string Content => _content;
    private bool HasUnsavedChanges => _content != _lastSavedContent;
    private bool IsRendered => ViewState.Mode == MarkdownViewMode.Rendered;

    // Rendered hides via CSS rather than unmounting, for the same
    // caret-preservation reason as the component itself.
    private string SourceClass => IsRendered ? "editor-source editor-source-hidden" : "editor-source";

    protected override void OnInitialized()
    {
        ViewState.ModeChanged += OnModeChanged;
        Documents.Open(this, Kind);
        MessageBus.Subscribe<PlanFileChangedEvent>(this);
        MessageBus.Subscribe<TaskFileChangedEvent>(this);
        MessageBus.Subscribe<SaveDocument>(this);
        MessageBus.Subscribe<ReloadDocument>(this);
        MessageBus.Subscribe<ToggleMarkdownView>(this);
    }

    protected override async Task OnParametersSetAsync()
    {
        // Loads only when the path actually changes, so re-renders by a parent never wipe
        // in-progress edits. An empty or null path loads nothing and keeps the current buffer.
        if (FilePath is { Length: > 0 } path && path != _loadedFilePath)
        {
            // Recorded before the await so a second parameter pass during the read doesn't start
            // another reload of the same path.
            _loadedFilePath = path;
            if (!File.Exists(path))
            {
                // A new document has no file yet, so it starts from an empty buffer.
                await ReplaceBufferAsync(string.Empty);
                return;
            }

            await ReloadFromDiskAsync();
        }
    }

    private void OnModeChanged() => StateHasChanged();

    /// <summary>
    /// Replaces the buffer with the file's current contents, discarding any
    /// unsaved edits — the file is the source of truth now.
    /// </summary>
    public async Task ReloadFromDiskAsync()
    {
        if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
        {
            return;
        }

        try
        {
            await ReplaceBufferAsync(await File.ReadAllTextAsync(FilePath));
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to reload {FilePath}", FilePath);
        }
    }

    /// <summary>
    /// Makes <paramref name="content"/> the buffer and the saved baseline, as a completed read.
    /// </summary>
    private async Task ReplaceBufferAsync(string content)
    {
        var changed = content != _content;
        _content = content;
        _lastSavedContent = content;
        _changedOnDisk = false;

        // Pushing an unchanged value into the editor would reset its caret and undo history
        // for nothing.
        if (changed && _markdownEditor is not null)
        {
            await _markdownEditor.SetValueAsync(_content);
        }
    }

    /// <summary>
    /// Writes the buffer to FilePath with a plain UTF-8 write — no
    /// normalisation of any kind.
    /// </summary>
    public async Task SaveAsync()
    {
        if (string.IsNullOrEmpty(FilePath))
        {
            return;
        }

        try
        {
            // A new document may live in a folder that doesn't exist yet; a bare file name yields
            // no directory and is written to the working directory.
            var directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await File.WriteAllTextAsync(FilePath, _content);
            // Marked saved only after the write succeeds; on failure the buffer stays dirty so the
            // edits can be retried.
            _lastSavedContent = _content;
            _changedOnDisk = false;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to save {FilePath}", FilePath);
            Snackbar.Add($"Couldn't save {Path.GetFileName(FilePath)}: {ex.Message}", Severity.Error);
            return;
        }

        // Skipped when the save fails, because the catch returns first.
        await OnSaved.InvokeAsync();
        StateHasChanged();
    }

    Task IConsumer<PlanFileChangedEvent>.Consume(PlanFileChangedEvent message)
        => ReloadIfOwnFileAsync(message.FilePath);

    Task IConsumer<TaskFileChangedEvent>.Consume(TaskFileChangedEvent message)
        => ReloadIfOwnFileAsync(message.FilePath);

    /// <summary>
    /// Bus messages can arrive off the renderer's sync context; InvokeAsync marshals them back
    /// before touching component state.
    /// </summary>
    Task IConsumer<SaveDocument>.Consume(SaveDocument message) => InvokeAsync(SaveAsync);

    Task IConsumer<ReloadDocument>.Consume(ReloadDocument message) => InvokeAsync(ReloadFromDiskAsync);

    Task IConsumer<ToggleMarkdownView>.Consume(ToggleMarkdownView message) => InvokeAsync(ViewState.Toggle);

    private Task ReloadIfOwnFileAsync(string filePath)
    {
        // Exact, case-sensitive string match, so another spelling of the same file is ignored.
        if (filePath != FilePath)
        {
            return Task.CompletedTask;
        }

        return InvokeAsync(ReloadUnlessUnsavedAsync);
    }

    /// <summary>
    /// An external change must not eat unsaved edits — note it in the
    /// header instead; Save/Reload remain explicit choices from there.
    /// </summary>
    private async Task ReloadUnlessUnsavedAsync()
    {
        // With no local edits the disk version simply wins.
        if (!HasUnsavedChanges)
        {
            await ReloadFromDiskAsync();
            return;
        }

        if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
        {
            return;
        }

        try
        {
            var content = await File.ReadAllTextAsync(FilePath);
            // Compared with the last saved text, not the buffer, so our own save echoing back as a
            // change event raises no warning.
            _changedOnDisk = content != _lastSavedContent;
            StateHasChanged();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to read {FilePath}", FilePath);
        }
    }

    public ValueTask DisposeAsync()
    {
        MessageBus.Unsubscribe<PlanFileChangedEvent>(this);
        MessageBus.Unsubscribe<TaskFileChangedEvent>(this);
        MessageBus.Unsubscribe<SaveDocument>(this);
        MessageBus.Unsubscribe<ReloadDocument>(this);
        MessageBus.Unsubscribe<ToggleMarkdownView>(this);
        ViewState.ModeChanged -= OnModeChanged;
        // Unsubscribing here keeps a disposed editor from receiving bus messages or view-mode
        // callbacks.
        Documents.Close(this);
        return ValueTask.CompletedTask;
    }
}

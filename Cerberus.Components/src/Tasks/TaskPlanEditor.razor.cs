using System;
using System.Threading.Tasks;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Storage.Services;
using Cerberus.Core.Tasks.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Cerberus.Components.Tasks;

/// <summary>
/// Source editor for a task's plan document — a thin shell over the shared
/// <see cref="MarkdownDocumentEditor"/>, plus the task-specific job the primitive doesn't do:
/// registering the file with the task file watcher so external edits are picked up.
/// </summary>
public class TaskPlanEditor : ComponentBase, IDisposable
{
    /// <summary>
    /// Set on render; null before the first render, when the public reload and save do nothing.
    /// </summary>
    private MarkdownDocumentEditor? _document;
    private string? _watchedFilePath;

    [Parameter]
    public string? FilePath { get; set; }

    [Parameter]
    public Guid? TaskId { get; set; }

    [Parameter]
    public EventCallback OnSaved { get; set; }

    [Inject]
    private TaskFileWatcherService FileWatcher { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MarkdownDocumentEditor>(0);
        builder.AddComponentParameter(1, "FilePath", FilePath);
        builder.AddComponentParameter(2, "Kind", DocumentKind.Task);
        builder.AddComponentParameter(3, "Title", "Task Document");
        builder.AddComponentParameter(4, "Icon", CerberusIcons.Markdown);
        builder.AddComponentParameter(5, "Placeholder", "Start typing your task here...");
        builder.AddComponentParameter(6, "OnSaved", EventCallback.Factory.Create(this, OnSaved));
        builder.AddComponentReferenceCapture(7, value => _document = (MarkdownDocumentEditor)value);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Re-registering only when the path changes keeps each file watched once; an empty path
        // leaves the previous watch in place.
        if (string.IsNullOrEmpty(FilePath) || FilePath == _watchedFilePath)
            return;

        // The old path is released before the new one is recorded so it is never left watched.
        StopWatching();
        _watchedFilePath = FilePath;

        // Without a task id the path is remembered but not watched, and StopWatching will still
        // release it later.
        if (TaskId.HasValue)
            FileWatcher.WatchFile(FilePath, TaskId.Value);
    }

    /// <summary>Reload the plan document from disk, discarding unsaved editor changes.</summary>
    public Task ReloadFromDiskAsync() => _document?.ReloadFromDiskAsync() ?? Task.CompletedTask;

    /// <summary>Persist the current source to disk.</summary>
    public Task SaveAsync() => _document?.SaveAsync() ?? Task.CompletedTask;

    private void StopWatching()
    {
        if (_watchedFilePath != null)
            FileWatcher.StopWatching(_watchedFilePath);
    }

    /// <summary>
    /// Releases the watch so the file watcher does not keep reporting changes for an editor that is
    /// gone.
    /// </summary>
    public void Dispose()
    {
        StopWatching();
    }
}

/*
 * Watches a plan's file while it is shown and passes on save, reload and task-generation requests.
 * When FilePath changes, the old file's watch is dropped before the new path is recorded. Disposal
 * drops the last watch. Save and reload go to the inner document editor and finish at once while
 * it is unset.
 */
using Cerberus.Components.Plans.Commands;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Plans.Services;
using Cerberus.Core.Storage.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Plans;

/// <summary>
/// Inline editor for plan documents.
/// Uses MarkdownDocumentEditor for the actual editing functionality.
/// </summary>
public partial class PlanEditor : ComponentConsumer<GenerateTasksFromPlan>, IAsyncDisposable
{
    private MarkdownDocumentEditor? _document;
    /// <summary>
    /// StopWatching releases this path. Comparing against it keeps repeated parameter sets with the
    /// same path from registering again.
    /// </summary>
    private string? _watchedFilePath;

    [Parameter]
    public string? FilePath { get; set; }

    [Parameter]
    public Guid? PlanId { get; set; }

    [Parameter]
    public EventCallback OnSaved { get; set; }

    [Parameter]
    public EventCallback OnGenerateTasks { get; set; }

    [Inject]
    private PlanFileWatcherService FileWatcher { get; set; } = null!;

    protected override void OnParametersSet()
    {
        if (!string.IsNullOrEmpty(FilePath) && FilePath != _watchedFilePath)
        {
            StopWatching();
            _watchedFilePath = FilePath;

            // The path is recorded even without a plan id. No watch starts here, and none is
            // retried until FilePath changes.
            if (PlanId.HasValue)
            {
                FileWatcher.WatchFile(FilePath, PlanId.Value);
            }
        }
    }

    public Task ReloadFromDiskAsync()
        => _document?.ReloadFromDiskAsync() ?? Task.CompletedTask;

    public Task SaveAsync()
        => _document?.SaveAsync() ?? Task.CompletedTask;

    private void StopWatching()
    {
        if (_watchedFilePath is not null)
        {
            FileWatcher.StopWatching(_watchedFilePath);
        }
    }

    /// <summary>
    /// Each GenerateTasksFromPlan message is handed to the parent through OnGenerateTasks.
    /// </summary>
    protected override Task Consume(GenerateTasksFromPlan message, CancellationToken cancellationToken)
        => OnGenerateTasks.InvokeAsync();

    public async ValueTask DisposeAsync()
    {
        StopWatching();
        await base.DisposeAsync();
    }
}

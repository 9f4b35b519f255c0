/*
 * Renders the current workspace's repo folders as rows with default branch, usage and check count.
 * RefreshAsync builds the rows on first load and rebuilds them when the message bus reports a
 * workspace change, a repo-list change or a check change. A rename only re-renders. Adding and
 * renaming are published as bus commands. Removal calls the workspace service directly and turns a
 * failure into an error notification.
 */
using System.Linq;
using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Components.Theme;
using Cerberus.Components.Verify;
using Cerberus.Core.Projects;
using Cerberus.Core.Verify;
using Cerberus.Core.Verify.Events;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Workspaces.Events;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.Files;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Pages;

/// <summary>Workspace management: the repo folders of the current workspace.</summary>
[Route("/workspace")]
public partial class WorkspacePage : ComponentConsumer<
    WorkspaceChangedEvent,
    WorkspaceReposChangedEvent,
    RepoChecksChangedEvent,
    WorkspaceRenamedEvent>
{
    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private ICheckService Checks { get; set; } = null!;

    [Inject]
    private IShowFileService ShowFileService { get; set; } = null!;

    [Inject]
    private IProjectService ProjectService { get; set; } = null!;

    [Inject]
    private IWorkspaceService WorkspaceService { get; set; } = null!;

    /// <summary>
    /// RefreshAsync replaces this list as a whole and never mutates it.
    /// </summary>
    private IReadOnlyList<RepoRow> _rows = [];

    /// <summary>
    /// DefaultBranch is null for repos flagged missing, and CheckCount is 0 for repos with no
    /// checks.
    /// </summary>
    private sealed record RepoRow(
        WorkspaceProject Repo,
        string? DefaultBranch,
        RepoUsage Usage,
        int CheckCount);

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        var rows = new List<RepoRow>();
        // With no current workspace this is empty and the page shows no rows.
        var repos = WorkspaceService.CurrentWorkspace?.Projects.OrderBy(p => p.Order).ToList() ?? [];

        var checks = await Checks.GetWorkspaceChecksAsync();
        // Counts checks once per ProjectId, e.g. checks for A, A, B give {A:2, B:1}, so each row
        // does a dictionary lookup instead of scanning all checks.
        var checkCounts = checks
            .GroupBy(c => c.ProjectId)
            .ToDictionary(g => g.Key, g => g.Count());

        foreach (var repo in repos)
        {
            // Missing repos are not asked for a branch.
            var branch = repo.IsMissing ? null : await ProjectService.GetDefaultBranchAsync(repo.Path);
            var usage = await WorkspaceService.GetProjectUsageAsync(repo.Id);
            rows.Add(new RepoRow(repo, branch, usage, checkCounts.GetValueOrDefault(repo.Id)));
        }

        _rows = rows;
        // Bus-triggered refreshes run outside Blazor's own event handling, so a render must be
        // requested explicitly.
        StateHasChanged();
    }

    private Task AddRepoAsync() => MessageBus.PublishAsync(new AddFolderToWorkspace());

    private Task RenameAsync() => MessageBus.PublishAsync(new RenameWorkspace());

    private async Task RemoveAsync(WorkspaceProject repo)
    {
        var result = await WorkspaceService.RemoveProjectAsync(repo.Id);
        if (result.IsFailure)
        {
            await MessageBus.PublishAsync(new AddNotification(
                result.ErrorMessage ?? "The repo could not be removed.",
                Severity.Error));
        }
    }

    /// <summary>
    /// InvokeAsync runs the refresh on the renderer's context, whatever thread delivered the
    /// message.
    /// </summary>
    protected override Task Consume(WorkspaceChangedEvent message, CancellationToken cancellationToken)
        => InvokeAsync(RefreshAsync);

    protected override Task Consume(WorkspaceReposChangedEvent message, CancellationToken cancellationToken)
        => InvokeAsync(RefreshAsync);

    protected override Task Consume(RepoChecksChangedEvent message, CancellationToken cancellationToken)
        => InvokeAsync(RefreshAsync);

    /// <summary>
    /// Rows do not depend on the workspace name, so a re-render suffices without reloading.
    /// </summary>
    protected override Task Consume(WorkspaceRenamedEvent message, CancellationToken cancellationToken)
        => InvokeAsync(StateHasChanged);
}

using Cerberus.Components.Workspaces;
using Cerberus.Core.Runs;
using Cerberus.Core.Runs.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Runs;

public partial class NewRunDialog
{
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Inject]
    private IRunService Runs { get; set; } = default!;

    [Inject]
    private IWorkspaceService WorkspaceService { get; set; } = default!;

    [Inject]
    private IMessageBus MessageBus { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ILogger<NewRunDialog> Logger { get; set; } = default!;

    private string _instruction = string.Empty;
    private Guid _projectId;
    private string? _baseBranch;
    private AgentModel? _model;
    private AgentEffort? _effort;
    private bool _isStarting;
    private string? _errorMessage;

    private bool HasInstruction => !string.IsNullOrWhiteSpace(_instruction);

    protected override async Task OnInitializedAsync()
    {
        // The repos of the current workspace are the ones a new run can target.
        var repos = WorkspaceService.CurrentWorkspace?.Projects
            ?? new List<WorkspaceProject>();

        try
        {
            // Preselect the repo of the latest run that targets a repo in this workspace.
            var runs = await Runs.GetRunsAsync();
            // Runs come back in the order GetRunsAsync gives, so the first match is taken as the
            // latest; a run whose repo left the workspace is skipped rather than preselected.
            var lastRepoId = runs
                .FirstOrDefault(run => run.Task?.TargetProjectId is { } id &&
                    repos.Any(repo => repo.Id == id))
                ?.Task?.TargetProjectId;
            // With no match _projectId stays Guid.Empty, leaving the choice to RepoSelect.
            if (lastRepoId is { } selectedRepoId) _projectId = selectedRepoId;
        }
        catch (Exception ex)
        {
            // A failed read only costs the preselection; the dialog still opens.
            Logger.LogWarning(ex, "The last run's repo could not be read");
        }
    }

    private void Cancel() => MudDialog?.Cancel();

    /// <summary>
    /// The composer's one gesture: Ctrl+Enter (or Cmd+Enter) sends. A plain Enter keeps
    /// its own job, a newline in the instruction.
    /// </summary>
    private Task OnKeyDownAsync(KeyboardEventArgs args) =>
        args.Key == "Enter" && (args.CtrlKey || args.MetaKey) && HasInstruction && !_isStarting
            ? StartAsync()
            : Task.CompletedTask;

    /// <summary>
    /// The composer's secondary path: publishes a <c>PlanRequested</c> carrying the
    /// instruction as a plan seed for the current workspace, then closes the dialog.
    /// </summary>
    private async Task PlanInsteadAsync()
    {
        var workspace = WorkspaceService.CurrentWorkspace;
        // With no current workspace nothing is published, yet the dialog still closes.
        if (workspace is not null)
        {
            await MessageBus.PublishAsync(new PlanRequested(
                Cerberus.Core.Plans.PlanSeed.FromInstruction(workspace.Id, _instruction.Trim())));
        }

        MudDialog?.Close();
    }

    private async Task StartAsync()
    {
        // Set before the first await so both buttons and Ctrl+Enter are disabled, which keeps a
        // second dispatch from starting while this one runs.
        _isStarting = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            // A blank base branch goes as null, not as an empty string.
            var session = await Runs.DispatchAsync(new RunRequest(
                _projectId,
                _instruction.Trim(),
                string.IsNullOrWhiteSpace(_baseBranch) ? null : _baseBranch.Trim(),
                _model,
                _effort));

            // Close with the session before navigating, so the caller receives the result.
            MudDialog?.Close(DialogResult.Ok(session));
            NavigationManager.NavigateTo(RunRoutes.For(session.Id));
        }
        catch (RunRefusedException ex)
        {
            // A refusal message is shown as it stands; any other failure is logged and the user
            // sees a generic line.
            _errorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "A run could not be started");
            _errorMessage = "The run could not start. See the log for details.";
        }
        finally
        {
            // Runs on success too, after the dialog has closed.
            _isStarting = false;
            StateHasChanged();
        }
    }
}

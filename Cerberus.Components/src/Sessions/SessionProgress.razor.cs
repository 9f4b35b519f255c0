/*
 * Backs a view of one session's progress. After each parameter set it finds which of the session's
 * repos, as located in the current workspace, have no checks. Its helpers turn each task's status,
 * landing stage and verify rounds into a label and a color. Base-branch edits go out as commands
 * on the message bus rather than changing the session here. It consumes orchestration-change
 * events and re-renders only for its own session.
 */
using Cerberus.Core.Landing;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Orchestration.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Verify;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Infrastructure.MessageBus;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;

namespace Cerberus.Components.Sessions;

public partial class SessionProgress : ComponentConsumer<SessionOrchestrationChangedEvent>
{
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = null!;
    [Inject] private ICheckService Checks { get; set; } = null!;
    [Inject] private ISessionOrchestrator Orchestrator { get; set; } = null!;

    /// <summary>
    /// Starts empty so a render before the first parameter pass still works; each pass replaces it
    /// with a new list.
    /// </summary>
    private IReadOnlyList<WorkspaceProject> _withoutChecks = Array.Empty<WorkspaceProject>();

    /// <summary>
    /// Required: the parameter pass reads Session.Repos, so an unset session would throw there.
    /// </summary>
    [Parameter, EditorRequired] public Session Session { get; set; } = null!;
    [Parameter, EditorRequired] public IReadOnlyList<CerberusTask> Tasks { get; set; } = Array.Empty<CerberusTask>();
    [Parameter] public EventCallback<CerberusTask> OnOpenTask { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        var withoutChecks = new List<WorkspaceProject>();
        // Checks are fetched one repo at a time, awaiting each lookup in turn.
        foreach (var entry in Session.Repos)
        {
            var repo = Repo(entry);

            // Repos missing from the current workspace are skipped without a checks lookup, so
            // they are never reported as owing checks.
            if (repo is not null && (await Checks.GetChecksAsync(repo.Id)).Count == 0)
                withoutChecks.Add(repo);
        }

        // Assigned once after all lookups, so renders during the awaits keep showing the previous
        // list.
        _withoutChecks = withoutChecks;
    }

    private WorkspaceProject? Repo(SessionRepo entry)
    {
        // Null when no workspace is open or the project id isn't among its projects.
        return WorkspaceService.CurrentWorkspace?.Projects.FirstOrDefault(project => project.Id == entry.ProjectId);
    }

    /// <summary>
    /// Sets where a repo's branch was cut from. Only for a repo that isn't carrying work yet,
    /// which is the only time this section offers it.
    /// </summary>
    private Task SetBaseBranchAsync(SessionRepo repo, string value)
        => MessageBus.PublishAsync(new Commands.SetSessionBaseBranch(Session.Id, repo.ProjectId, value));

    private string NameOf(SessionRepo entry) => Repo(entry)?.Name ?? "repo";

    /// <summary>
    /// The repo a task belongs to, for a session carrying more than one. Null for a single-repo
    /// session, where every task is in the same place and saying so is just noise.
    /// </summary>
    private string? RepoNameOf(CerberusTask task)
        => Session.Repos.Count < 2 ? null : Session.RepoFor(task.TargetProjectId) is { } entry ? NameOf(entry) : task.TargetProjectName;

    /// <summary>
    /// The repos as prose, for the alert that names the ones still owing checks.
    /// </summary>
    private static string Listed(IReadOnlyList<string> names)
        => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1];

    /// <summary>
    /// Matches tasks to a repo by project id alone.
    /// </summary>
    private IEnumerable<CerberusTask> TasksOf(SessionRepo entry)
        => Tasks.Where(task => task.TargetProjectId == entry.ProjectId);

    /// <summary>
    /// For InReview, the label comes from the orchestrator's landing stage, and an unlisted stage
    /// yields null. An InProgress task with VerifyRounds of 1 reads "Sent back, round 2 of" the
    /// limit, naming the round it is now on.
    /// </summary>
    private string? Describe(CerberusTask task) => task.Status switch
    {
        TaskStatus.InReview => Orchestrator.GetLandingStage(task.Id) switch
        {
            LandingStage.CatchingUp => "Catching up" + Rounds(task),
            LandingStage.RunningChecks => "Running checks" + Rounds(task),
            LandingStage.Reviewing => "Reviewing" + Rounds(task),
            LandingStage.Landing => "Landing",
            _ => null,
        },
        TaskStatus.InProgress when task.VerifyRounds > 0 =>
            $"Sent back, round {task.VerifyRounds + 1} of {OrchestrationLimits.MaxRounds}",
        TaskStatus.Blocked => task.BlockedReason,
        TaskStatus.Completed => task.Review switch
        {
            { Verdict: ReviewVerdict.Approved } r => $"Approved: {r.Summary}",
            { Verdict: ReviewVerdict.NotReviewed } r => $"Not reviewed: {r.Summary}",
            _ => null,
        },
        _ => null,
    };

    /// <summary>
    /// Adds nothing at zero or fewer rounds; with VerifyRounds of 2, "Reviewing" becomes
    /// "Reviewing, round 3 of" the limit.
    /// </summary>
    private static string Rounds(CerberusTask task)
        => task.VerifyRounds <= 0 ? string.Empty : $", round {task.VerifyRounds + 1} of {OrchestrationLimits.MaxRounds}";

    /// <summary>
    /// Statuses not listed fall back to the default color.
    /// </summary>
    private static Color ColorFor(CerberusTask task)
        => task.Status switch
        {
            TaskStatus.Completed => Color.Success,
            TaskStatus.Blocked => Color.Error,
            TaskStatus.InReview => Color.Info,
            TaskStatus.InProgress => Color.Primary,
            _ => Color.Default,
        };

    protected override Task Consume(SessionOrchestrationChangedEvent message, CancellationToken ct)
    {
        // Events for other sessions are ignored, so only this session's view re-renders.
        if (message.SessionId == Session.Id)
            StateHasChanged();

        return Task.CompletedTask;
    }
}

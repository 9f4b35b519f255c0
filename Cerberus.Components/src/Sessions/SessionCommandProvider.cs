/*
 * Turns session and run commands that arrive on the message bus into confirmation dialogs, service
 * calls and snackbar messages in a Blazor UI. The component subscribes to ten message types when
 * it is initialized and unsubscribes from them in Dispose. Each Consume overload hands its message
 * to a private handler through InvokeAsync. Handlers that take a session id look the session up
 * first and return quietly when it is not found. Starting, pausing, deleting, landing, pushing,
 * reopening and promoting catch service failures, log them as warnings and report them in a
 * snackbar instead of throwing back to the publisher.
 */
using Cerberus.Components.Dialogs;
using Cerberus.Components.Runs;
using Cerberus.Components.Sessions.Commands;
using Cerberus.Core.Landing;
using Cerberus.Core.Runs;
using Cerberus.Core.Runs.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure;
using Mythetech.Framework.Infrastructure.MessageBus;
using System.Net;
using MudBlazor;

namespace Cerberus.Components.Sessions;

/// <summary>
/// Has no markup of its own and acts only while it is part of a render tree, because its bus
/// subscriptions begin in OnInitialized and end in Dispose.
/// </summary>
public class SessionCommandProvider : ComponentBase,
    IConsumer<StartSession>,
    IConsumer<PauseSession>,
    IConsumer<AddTasksToSession>,
    IConsumer<DeleteSession>,
    IConsumer<LandSession>,
    IConsumer<LandSessionRepos>,
    IConsumer<PushSessionAgain>,
    IConsumer<SetSessionBaseBranch>,
    IConsumer<ReopenRun>,
    IConsumer<PromoteRun>,
    IDisposable
{
    /// <summary>
    /// Sessions whose start is still in flight, so that a second start message for the same
    /// session is ignored until the first has finished.
    /// </summary>
    private readonly HashSet<Guid> _starting = new();

    /// <summary>
    /// Blazor fills these injected services before OnInitialized runs, so none is still null by the
    /// time a subscription can deliver a message.
    /// </summary>
    [Inject] private ISessionManager SessionManager { get; set; } = default!;
    [Inject] private IDialogService DialogService { get; set; } = default!;
    [Inject] private ISnackbar Snackbar { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private ILogger<SessionCommandProvider> Logger { get; set; } = default!;
    [Inject] private IMessageBus MessageBus { get; set; } = default!;
    [Inject] private ILandingService Landing { get; set; } = default!;
    [Inject] private ILinkOpenService Links { get; set; } = default!;
    [Inject] private ITaskService TaskService { get; set; } = default!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = default!;
    [Inject] private IRunService Runs { get; set; } = default!;

    protected override void OnInitialized()
    {
        // One subscription per message type, each matched by a Consume overload below; a type
        // subscribed here but not in the interface list would not compile.
        MessageBus.Subscribe<StartSession>(this);
        MessageBus.Subscribe<PauseSession>(this);
        MessageBus.Subscribe<AddTasksToSession>(this);
        MessageBus.Subscribe<DeleteSession>(this);
        MessageBus.Subscribe<LandSession>(this);
        MessageBus.Subscribe<LandSessionRepos>(this);
        MessageBus.Subscribe<PushSessionAgain>(this);
        MessageBus.Subscribe<SetSessionBaseBranch>(this);
        MessageBus.Subscribe<ReopenRun>(this);
        MessageBus.Subscribe<PromoteRun>(this);
    }

    public void Dispose()
    {
        // Unsubscribes the same ten types so the bus stops delivering to a component that has left
        // the render tree.
        MessageBus.Unsubscribe<StartSession>(this);
        MessageBus.Unsubscribe<PauseSession>(this);
        MessageBus.Unsubscribe<AddTasksToSession>(this);
        MessageBus.Unsubscribe<DeleteSession>(this);
        MessageBus.Unsubscribe<LandSession>(this);
        MessageBus.Unsubscribe<LandSessionRepos>(this);
        MessageBus.Unsubscribe<PushSessionAgain>(this);
        MessageBus.Unsubscribe<SetSessionBaseBranch>(this);
        MessageBus.Unsubscribe<ReopenRun>(this);
        MessageBus.Unsubscribe<PromoteRun>(this);
    }

    /// <summary>
    /// InvokeAsync runs each handler on the renderer's dispatcher rather than on the thread the bus
    /// publishes from, so dialogs, snackbars, navigation and the _starting set are used from that
    /// dispatcher.
    /// </summary>
    public Task Consume(StartSession message) => InvokeAsync(() => StartAsync(message));
    public Task Consume(PauseSession message) => InvokeAsync(() => PauseAsync(message));
    public Task Consume(AddTasksToSession message) => InvokeAsync(() => AddTasksAsync(message));
    public Task Consume(DeleteSession message) => InvokeAsync(() => DeleteAsync(message));
    public Task Consume(LandSession message) => InvokeAsync(() => LandAsync(message));
    public Task Consume(LandSessionRepos message) => InvokeAsync(() => LandAllAsync(message));
    public Task Consume(PushSessionAgain message) => InvokeAsync(() => PushAgainAsync(message));
    public Task Consume(SetSessionBaseBranch message) => InvokeAsync(() => SetBaseBranchAsync(message));
    public Task Consume(ReopenRun message) => InvokeAsync(() => ReopenAsync(message));
    public Task Consume(PromoteRun message) => InvokeAsync(() => PromoteAsync(message));

    private async Task StartAsync(StartSession message)
    {
        var session = SessionManager.GetSession(message.SessionId);
        if (session is null)
        {
            return;
        }

        // Add returns false when the id is already present, so a second StartSession for the same
        // session returns here while the first is still awaiting.
        if (!_starting.Add(session.Id))
        {
            return;
        }

        try
        {
            await SessionManager.StartSessionAsync(session.Id);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to start session {SessionId}", session.Id);
            Snackbar.Add($"Couldn't start {session.Name}: {ex.Message}", Severity.Error);
        }
        finally
        {
            // Removed in finally so that a start that threw can be tried again; otherwise the
            // session would stay blocked.
            _starting.Remove(session.Id);
        }
    }

    private async Task PauseAsync(PauseSession message)
    {
        var session = SessionManager.GetSession(message.SessionId);
        if (session is null)
        {
            return;
        }

        try
        {
            // Pausing is carried out by stopping the session through the session manager.
            await SessionManager.StopSessionAsync(session.Id);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to pause session {SessionId}", session.Id);
            Snackbar.Add($"Couldn't pause {session.Name}: {ex.Message}", Severity.Error);
        }
    }

    private async Task AddTasksAsync(AddTasksToSession message)
    {
        var session = SessionManager.GetSession(message.SessionId);
        if (session is null)
        {
            return;
        }

        // Only Created, Running and Paused sessions accept tasks; any other status gets a message
        // box showing the status name in lower case, and no dialog opens.
        if (session.Status is not (SessionStatus.Created or SessionStatus.Running or SessionStatus.Paused))
        {
            await DialogService.ShowMessageBoxAsync(
                "Cannot Add Tasks",
                $"Tasks cannot be added to a {session.Status.ToString().ToLowerInvariant()} session.",
                yesText: "OK",
                cancelText: "OK");
            return;
        }

        // The dialog receives only the session's id and name, and adding the tasks is left to the
        // dialog itself.
        var parameters = new DialogParameters<AddTasksToSessionDialog>
        {
            { x => x.SessionId, session.Id },
            { x => x.SessionName, session.Name }
        };

        var dialogOptions = new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraLarge,
            FullWidth = true
        };

        // The dialog is shown extra-large and full width, and its result is not read here.
        await DialogService.ShowAsync<AddTasksToSessionDialog>("Add Tasks", parameters, dialogOptions);
    }

    private async Task DeleteAsync(DeleteSession message)
    {
        var session = SessionManager.GetSession(message.SessionId);
        if (session is null)
        {
            return;
        }

        // The session kind decides the dialog wording, whether worktrees are deleted, whether
        // tasks are deleted and which list page to return to.
        var isRun = session.Kind == SessionKind.Run;
        var answer = await DialogService.ShowMessageBoxAsync(
            isRun ? "Delete Run" : "Delete Session",
            isRun
                ? $"Are you sure you want to delete {session.Name}? This will stop its agent, remove its worktree, branches and task, and cannot be undone."
                : $"Are you sure you want to delete {session.Name}? This will stop all agents and cannot be undone.",
            yesText: "Delete",
            cancelText: "Cancel");

        // The answer is a nullable bool, so a dismissed dialog (null) is treated like Cancel and
        // only an explicit Delete continues.
        if (answer != true)
        {
            return;
        }

        // ToList copies the task ids before the delete, so the task cleanup below works from the
        // ids the session held when the user confirmed.
        var taskIds = session.TaskIds.ToList();
        try
        {
            await SessionManager.DeleteSessionAsync(session.Id, deleteWorktrees: isRun);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to delete session {SessionId}", session.Id);
            Snackbar.Add($"Couldn't delete {session.Name}: {ex.Message}", Severity.Error);
            // Returning here skips task deletion and navigation, so a failed delete leaves the
            // user on the page they were on.
            return;
        }

        if (isRun)
        {
            // Tasks are deleted only after the run itself is gone, and only for runs; deleting a
            // plain session leaves its tasks alone.
            await DeleteRunTasksAsync(session, taskIds);
        }

        // For example, deleting a run while viewing sessions/{id} navigates to /runs, whereas
        // deleting a plain session while on a run page stays put.
        if ((isRun && (IsOnRunPage(session.Id) || IsOnSessionPage(session.Id)))
            || ((!isRun && IsOnSessionPage(session.Id))))
        {
            NavigationManager.NavigateTo(isRun ? "/runs" : "/sessions");
        }
    }

    /// <summary>
    /// Deletes the tasks of a deleted run. A task that is already gone is left alone, so deleting
    /// one by hand first does not turn a deleted run into an error.
    /// </summary>
    private async Task DeleteRunTasksAsync(Session run, IReadOnlyList<Guid> taskIds)
    {
        foreach (var taskId in taskIds)
        {
            try
            {
                // A task that is already missing is skipped, so no delete call is made for it.
                if (await TaskService.GetTaskAsync(taskId) is not null)
                {
                    await TaskService.DeleteTaskAsync(taskId);
                }
            }
            catch (Exception ex)
            {
                // The run is already gone; the task can still be deleted from the board by hand.
                Logger.LogWarning(ex, "Deleting task {TaskId} of run {RunId} failed", taskId, run.Id);
                // A warning is shown for each task that fails, and the loop still goes on to the
                // remaining task ids.
                Snackbar.Add($"{run.Name} was deleted, but its task is still on the Tasks board.", Severity.Warning);
            }
        }
    }

    private async Task LandAsync(LandSession message)
    {
        var session = SessionManager.GetSession(message.SessionId);
        // Returns when the session is missing or has no repo for the message's project; otherwise
        // repo is bound by the pattern.
        if (session?.RepoFor(message.ProjectId) is not { } repo)
        {
            return;
        }

        // With more than one repo the title names the repo too, as in "RepoName in SessionName";
        // with a single repo it is just the session name.
        var name = session.Repos.Count > 1
            ? $"{RepoName(repo)} in {session.Name}"
            : session.Name;
        // A failed preview comes back as null, and DescribeLanding then falls back to a general
        // wording without task names.
        var preview = await PreviewAsync(session.Id, repo.ProjectId, message.Method);

        // Landing discards the tasks' worktrees, so the dialog names them.
        var answer = await DialogService.ShowMessageBoxAsync(
            $"Land {name}",
            DescribeLanding(repo, message.Method, preview),
            yesText: "Land",
            cancelText: "Cancel");

        if (answer != true)
        {
            return;
        }

        var result = await LandRepoAsync(session.Id, repo.ProjectId, message.Method);
        if (result.Succeeded)
        {
            // A message from the landing result replaces the default "landed" text.
            Snackbar.Add(result.Message ?? $"{name} landed.", Severity.Success);
            if (result.OpenUrl is { } opened)
            {
                await Links.OpenLinkAsync(opened);
            }
        }
        else
        {
            Snackbar.Add($"Couldn't land {name}: {result.Error}", Severity.Error);
        }
    }

    /// <summary>
    /// Landing every repo that is ready at once. Each repo is offered the first available way
    /// it has to land other than a pull request, and the confirmation names each repo's own
    /// outcome instead of asking one question about all of them. A repo with no such way is
    /// left out and lands from its own row.
    /// </summary>
    private async Task LandAllAsync(LandSessionRepos message)
    {
        var session = SessionManager.GetSession(message.SessionId);
        if (session is null)
        {
            return;
        }

        // All tasks are loaded and then narrowed to the session's own task ids, which
        // RepoLanding.StateOf uses to judge readiness.
        var tasks = (await TaskService.LoadTasksAsync()).Where(task => session.TaskIds.Contains(task.Id)).ToList();
        var landings = new List<(SessionRepo Repo, string Name, LandingMethod Method, LandingPreview? Preview)>();
        var leftOut = new List<string>();
        // Only repos in the Ready state are considered; the rest are neither landed nor listed as
        // left out.
        foreach (var repo in session.Repos.Where(repo => RepoLanding.StateOf(repo, tasks) is RepoLandingState.Ready))
        {
            var choices = await ChoicesAsync(session.Id, repo.ProjectId);
            // The first choice in the service's order that is available and is not a pull request
            // wins; a lookup that threw yields an empty list and so no choice.
            var choice = choices.FirstOrDefault(choice => choice.Available && choice.Method != LandingMethod.OpenPullRequest);

            // A pull request is not offered here, so a repo with no other way to land is left out.
            if (choice is null)
            {
                leftOut.Add(RepoName(repo));
                continue;
            }

            var preview = await PreviewAsync(session.Id, repo.ProjectId, choice.Method);
            landings.Add((repo, RepoName(repo), choice.Method, preview));
        }

        if (landings.Count == 0)
        {
            // For example, with one left-out repo named A the text is "A cannot be pushed, so land
            // it from its own row."; with none left out it says nothing is ready.
            Snackbar.Add(leftOut.Count == 0
                ? $"No repo in {session.Name} is ready to land."
                : $"{string.Join(", ", leftOut)} cannot be pushed, so land {(leftOut.Count == 1 ? "it" : "them")} from {(leftOut.Count == 1 ? "its" : "their")} own row.",
                Severity.Info);
            return;
        }

        // The message is rendered as markup, so each repo's text is HTML-encoded.
        var body = landings.Select(landing => $"<strong>{WebUtility.HtmlEncode(landing.Name)}</strong>: {WebUtility.HtmlEncode(DescribeLanding(landing.Repo, landing.Method, landing.Preview))}").ToList();
        // Left-out repos get a trailing note, encoded like the rest because the whole body is
        // rendered as markup.
        if (leftOut.Count > 0) body.Add(WebUtility.HtmlEncode($"Not included, because there is no remote to push to: {string.Join(", ", leftOut)}."));

        // Casting to MarkupString makes the dialog render the <strong> and <br /> tags, with
        // paragraphs separated by a blank line.
        var answer = await DialogService.ShowMessageBoxAsync(
            $"Land {session.Name}",
            (MarkupString)string.Join("<br /><br />", body),
            yesText: "Land All",
            cancelText: "Cancel");
        if (answer != true)
        {
            return;
        }

        // Sequential, and a failure stops nothing: a remote that refuses the push, or a merge
        // that cannot run cleanly, is reported and the rest carry on. One repo refusing must
        // not strand a session whose other repos are fine to land.
        var landedCount = 0;
        foreach (var landing in landings)
        {
            // Each repo lands with the method and preview chosen before confirmation, not looked
            // up again.
            var result = await LandRepoAsync(session.Id, landing.Repo.ProjectId, landing.Method);
            if (!result.Succeeded)
            {
                Snackbar.Add($"Couldn't land {landing.Name}: {result.Error}", Severity.Error);
                continue;
            }

            landedCount++;
            if (result.Message is { } landed)
            {
                Snackbar.Add($"{landing.Name}: {landed}", Severity.Info);
            }

            if (result.OpenUrl is { } opened)
            {
                // Opening goes through OpenLandedPageAsync, which logs and swallows its own
                // failure so the loop keeps going.
                await OpenLandedPageAsync(opened, landing.Name);
            }
        }

        if (landedCount > 0)
        {
            // The summary appears only if at least one repo landed, for example "Landed 2 of 3
            // repos in Name."; if every repo failed, only the error snackbars remain.
            Snackbar.Add($"Landed {landedCount} of {landings.Count} repos in {session.Name}.", Severity.Success);
        }
    }

    private async Task PushAgainAsync(PushSessionAgain message)
    {
        LandingResult result;
        try
        {
            // No session lookup is done here; both ids go straight to the landing service.
            result = await Landing.PushAgainAsync(message.SessionId, message.ProjectId);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Pushing repo {ProjectId} of session {SessionId} again failed", message.ProjectId, message.SessionId);
            // A thrown exception is turned into a failed result so that both outcomes reach the
            // single snackbar line below.
            result = LandingResult.Fail("The push could not be run.");
        }

        Snackbar.Add(result.Succeeded ? "Pushed." : $"Couldn't push: {result.Error}", result.Succeeded ? Severity.Success : Severity.Error);
    }

    /// <summary>
    /// Reopens a run. A run that has already finished is reopened only after asking, naming
    /// where its work landed.
    /// </summary>
    private async Task ReopenAsync(ReopenRun message)
    {
        try
        {
            var summary = await Runs.GetRunAsync(message.RunId);
            // Only landed runs ask first. A run in any other status, or one not
            // found as null, goes straight to ReopenAsync.
            if (summary is { Status: RunStatus.Landed or RunStatus.ChangesNotPushed })
            {
                // The run's repo is chosen by the task's target project, and the task may be null.
                var repo = summary.Run.RepoFor(summary.Task?.TargetProjectId);
                // Falls back from the recorded landing target to the repo's branch name, and then
                // to the words "its branch" when neither exists.
                var landedAs = string.IsNullOrWhiteSpace(repo?.Landing?.LandedTo)
                    ? repo?.BranchName ?? "its branch"
                    : repo!.Landing!.LandedTo;
                if (await DialogService.ShowMessageBoxAsync(
                        "Reopen Run",
                        $"Landed as {landedAs}. Reopen to add changes to the same branch? If that pull request was merged or closed, start a new run instead.",
                        yesText: "Reopen",
                        cancelText: "Cancel") != true)
                {
                    return;
                }
            }

            // The message's own text is passed along with the run id when reopening.
            await Runs.ReopenAsync(message.RunId, message.Message);
        }
        catch (RunRefusedException ex)
        {
            // A refusal's message is shown as-is, while any other exception is logged and replaced
            // by a general text.
            Snackbar.Add(ex.Message, Severity.Error);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Reopening run {RunId} failed", message.RunId);
            Snackbar.Add("The run could not reopen. See the log for details.", Severity.Error);
        }
    }

    /// <summary>
    /// Promotes a run to a plan seed and publishes a request for a plan made from it.
    /// </summary>
    private async Task PromoteAsync(PromoteRun message)
    {
        try
        {
            var seed = await Runs.PromoteAsync(message.RunId);
            // The plan request is published only after promotion returns a seed; a failure while
            // publishing is caught by the general handler below.
            await MessageBus.PublishAsync(new PlanRequested(seed));
        }
        catch (RunRefusedException ex)
        {
            Snackbar.Add(ex.Message, Severity.Error);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Promoting run {RunId} to a plan failed", message.RunId);
            Snackbar.Add("The run could not become a plan. See the log for details.", Severity.Error);
        }
    }

    private async Task SetBaseBranchAsync(SetSessionBaseBranch message)
    {
        try
        {
            // Only InvalidOperationException is caught here, and the snackbar text reads it as the
            // session branch already existing; other exceptions are not caught in this method.
            await SessionManager.SetBaseBranchAsync(message.SessionId, message.ProjectId, message.BaseBranch);
        }
        catch (InvalidOperationException ex)
        {
            Logger.LogWarning(ex, "Setting the base branch of repo {ProjectId} in session {SessionId} was refused", message.ProjectId, message.SessionId);
            Snackbar.Add("That repo's session branch already exists, so its base branch can no longer change.", Severity.Error);
        }
    }

    private async Task<LandingPreview?> PreviewAsync(Guid sessionId, Guid projectId, LandingMethod method)
    {
        try
        {
            // Wraps the preview so that a failure becomes null rather than stopping the landing
            // dialog.
            return await Landing.PreviewAsync(sessionId, projectId, method);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Previewing the landing of repo {ProjectId} of session {SessionId} failed", projectId, sessionId);
            return null;
        }
    }

    private async Task<IReadOnlyList<LandingChoice>> ChoicesAsync(Guid sessionId, Guid projectId)
    {
        try
        {
            // Wraps the choice lookup so that a failure reads as having no ways to land.
            return await Landing.GetChoicesAsync(sessionId, projectId);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Looking up how repo {ProjectId} of session {SessionId} can land failed", projectId, sessionId);
            return [];
        }
    }

    private async Task OpenLandedPageAsync(string url, string repoName)
    {
        try
        {
            // Failures are logged with the URL and repo name and not shown to the user.
            await Links.OpenLinkAsync(url);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Opening {Url} after landing {Repo} failed", url, repoName);
        }
    }

    private async Task<LandingResult> LandRepoAsync(Guid sessionId, Guid projectId, LandingMethod method)
    {
        try
        {
            // Wraps the landing so that callers handle one LandingResult shape whether the service
            // failed or threw.
            return await Landing.LandAsync(sessionId, projectId, method);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Landing repo {ProjectId} of session {SessionId} failed", projectId, sessionId);
            return LandingResult.Fail("The landing could not be run.");
        }
    }

    /// <summary>
    /// Resolves the display name from the current workspace's projects, falling back to "repo" when
    /// there is no workspace or no project with that id.
    /// </summary>
    private string RepoName(SessionRepo repo) =>
        WorkspaceService.CurrentWorkspace?.Projects.FirstOrDefault(project => project.Id == repo.ProjectId)?.Name
        ?? "repo";

    private static string DescribeLanding(SessionRepo repo, LandingMethod method, LandingPreview? preview)
    {
        // The preview's target is used when there is one; without a preview, a pull request names
        // the repo's base branch and other methods name the repo's branch.
        var target = preview?.Target ?? (method == LandingMethod.OpenPullRequest ? repo.BaseBranch : repo.BranchName);
        // Push is worded as a push. Every other method, OpenPullRequest included, takes the merge
        // wording.
        var action = method switch
        {
            LandingMethod.Push => $"Push to {target}.",
            _ => $"Merge {repo.BranchName} into {target}.",
        };

        if (preview is null)
        {
            // Without a preview the text cannot name tasks, so it states generally that landed
            // tasks' worktrees and branches are removed.
            return $"{action} Landed tasks' worktrees and branches are then removed.";
        }

        // For example, Landed of A and B gives " Then the worktrees and branches of A, B are
        // removed."
        var removed = preview.Landed.Count == 0
            ? " No task worktrees or branches are removed."
            : $" Then the worktrees and branches of {string.Join(", ", preview.Landed)} are removed.";

        // For example, one dropped task X gives " X is not included and keeps its worktree and
        // branch."; an empty list adds nothing.
        var dropped = preview.Dropped.Count == 0
            ? string.Empty
            : $" {string.Join(", ", preview.Dropped)} {(preview.Dropped.Count == 1 ? "is" : "are")} not included and {(preview.Dropped.Count == 1 ? "keeps its" : "keep their")} worktree and branch.";

        return $"{action}{removed}{dropped}";
    }

    /// <summary>
    /// ToBaseRelativePath returns the path without a leading slash, so the prefix is
    /// "sessions/{id}" and is matched without regard to case.
    /// </summary>
    private bool IsOnSessionPage(Guid sessionId) =>
        NavigationManager.ToBaseRelativePath(NavigationManager.Uri)
            .StartsWith($"sessions/{sessionId}", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The run route is trimmed of its leading slash to match the base-relative form of the current
    /// URI.
    /// </summary>
    private bool IsOnRunPage(Guid runId) =>
        NavigationManager.ToBaseRelativePath(NavigationManager.Uri)
            .StartsWith(RunRoutes.For(runId).TrimStart('/'), StringComparison.OrdinalIgnoreCase);
}

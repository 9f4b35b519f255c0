using Cerberus.Components.Theme;
using Cerberus.Core.Agents;
using Cerberus.Core.Agents.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Components.Approvals;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Models;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Agents;

// The agent's conversation: the transcript, the prompt box, interrupt, and inline
// approvals. The page is a live projection; the runtime owns all turn state.
public partial class AgentView : ComponentConsumer<AgentTranscriptEvent, AgentStateChangedEvent, AgentApprovalRequestedEvent, AgentAttentionClearedEvent>, IAsyncDisposable
{
    /// <summary>
    /// Starts as the empty snapshot so the first render has entries to bind before any load
    /// finishes.
    /// </summary>
    private AgentSnapshot _snapshot = AgentSnapshot.Empty;
    private AgentSession? _agent;
    private IReadOnlyList<AgentModel>? _toolbarModels;
    private IReadOnlyList<string> _allowAlwaysPatterns = [];
    private bool _disposed;
    /// <summary>
    /// Bumped only when an approval answer fails; passed down so the answer controls remount and
    /// can be tried again.
    /// </summary>
    private int _decisionAttempt;

    // True once the history load has finished for the agent on this render.
    private bool _historyResolved;

    // The agent the rendered state belongs to. Compared on every parameter change so
    // navigating between agents resets what the page shows instead of leaking the previous
    // agent's transcript while the new history loads.
    private Guid _loadedAgentId;

    /// <summary>
    /// A change of this id on a reused instance is what triggers the reset in RefreshAsync.
    /// </summary>
    [Parameter, EditorRequired] public Guid AgentId { get; set; }

    // Called after the agent is stopped so the embedding surface can leave the page.
    [Parameter] public EventCallback OnStopped { get; set; }

    // Where the "back" control returns to; without it no back control is shown.
    [Parameter] public string? BackRoute { get; set; }

    // Receives a message typed into a finished agent, so the host can carry the
    // conversation on in a new session.
    [Parameter] public EventCallback<string> FinishedAgentMessage { get; set; }

    [Inject] private IAgentRuntime Runtime { get; set; } = null!;
    [Inject] private ISessionService SessionService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private ILocalModelDiscovery LocalModels { get; set; } = null!;

    /// <summary>
    /// Stop and the toolbar are only usable while the session state is live; a missing session
    /// counts as not live.
    /// </summary>
    private bool IsActive => _agent?.State.IsLive() == true;
    private bool IsFinished => _agent?.State is SessionState.Completed or SessionState.Errored or SessionState.Terminated;

    // The status shown to the user. A session that has ended wins over the snapshot's own
    // status.
    private AgentConversationStatus ViewStatus => _agent?.State switch
    {
        SessionState.Running => AgentConversationStatus.Running,
        SessionState.Completed or SessionState.Errored or SessionState.Terminated when FinishedAgentMessage.HasDelegate
            => AgentConversationStatus.Finished,
        SessionState.Completed or SessionState.Errored or SessionState.Terminated
            => AgentConversationStatus.Failed,
        null => AgentConversationStatus.Failed,
        _ => _snapshot.Status,
    };

    // Only a finished agent whose history has been loaded reports its history as unavailable.
    private string EmptyTranscriptText =>
        !_historyResolved || !IsFinished
            ? "No messages yet"
            : "This agent has finished and its message history is unavailable.";

    // Latches the instance as disposed so events still queued for these consumers land in a
    // no-op instead of re-entering the runtime's agent registry.
    public new async ValueTask DisposeAsync()
    {
        // Set before the base disposal so any consumer call that runs during or after it returns
        // early.
        _disposed = true;
        await base.DisposeAsync();
    }

    // Blazor reuses the component instance when only parameters change, so a different
    // agent arrives here rather than through a fresh instance.
    protected override async Task OnParametersSetAsync()
    {
        await base.OnParametersSetAsync();
        await RefreshAsync();
    }

    private async Task RefreshAsync()
    {
        // Guid.Empty is the initial value, so the first load also takes this branch unless AgentId
        // is empty.
        if (_loadedAgentId != AgentId)
        {
            // Fresh parameters for a different agent: drop everything derived from the
            // previous one before loading the new agent's state.
            _snapshot = AgentSnapshot.Empty;
            _historyResolved = false;
            _loadedAgentId = AgentId;
            // A fresh agent starts its attempt count at zero so the controls key from a clean
            // value.
            _decisionAttempt = 0;
            // Cleared so the local-model list is fetched again for the new agent rather than
            // reused.
            _toolbarModels = null;
        }

        // May be null when the service has no session for this id; the view then shows Failed.
        _agent = SessionService.GetSession(AgentId);
        _snapshot = await Runtime.GetSnapshotAsync(AgentId);
        _allowAlwaysPatterns = _snapshot.PendingApproval is { } pendingApproval
            ? Runtime.AllowAlwaysPatterns(AgentId, pendingApproval)
            : [];
        // Marked only after the snapshot arrives, so an empty transcript reads as "no messages
        // yet" during the load.
        _historyResolved = true;
        // A local-model agent's toolbar offers the models its server has loaded, not the
        // curated roster; the session must still be the one this render belongs to.
        if (_agent is { Provider: AgentModelProvider.Local } local && _toolbarModels is null)
        {
            var models = await LocalModels.ListAsync();
            // The await above can let another refresh replace the session; the list is applied
            // only if it still belongs to the same one.
            if (ReferenceEquals(_agent, local))
            {
                // The current model leads, and its id is filtered out of the rest so it is not
                // listed twice.
                _toolbarModels = [local.GetModel(), .. models.Where(model => model.Id != local.ModelId)];
            }
        }
    }

    // The back control renders only when a BackRoute is set.
    private Task NavigateBackAsync()
    {
        if (BackRoute is not null)
        {
            NavigationManager.NavigateTo(BackRoute);
        }

        return Task.CompletedTask;
    }

    private async Task SendAsync(string text)
    {
        // Without a host callback a finished agent's message still goes to the runtime.
        if (IsFinished && FinishedAgentMessage.HasDelegate)
        {
            // The agent has finished; the host carries the message on. Nothing is sent here.
            await FinishedAgentMessage.InvokeAsync(text);
            return;
        }

        try
        {
            await Runtime.SendMessageAsync(AgentId, text);
        }
        catch (Exception ex)
        {
            // A failed send is reported, and the refresh below still runs so the page matches the
            // runtime.
            await MessageBus.PublishAsync(new AddNotification($"Could not send the message: {ex.Message}", Severity.Error));
        }

        await RefreshAsync();
    }

    private Task DecideAsync(AgentApprovalAnswer answer)
        => AnswerAsync(answer.Approval.RequestId, answer.Decision);

    /// <summary>
    /// Allow-always is an approval, with the chosen patterns kept for later requests.
    /// </summary>
    private Task AllowAlwaysAsync(AgentAllowAlways answer)
        => AnswerAsync(answer.Approval.RequestId, new ApprovalDecision(Approved: true), answer.Patterns);

    // A failed answer redraws the transcript so the approval still shows as pending instead
    // of vanishing; bumping the attempt remounts the answer controls.
    private async Task AnswerAsync(string requestId, ApprovalDecision decision, IReadOnlyList<string>? rememberPatterns = null)
    {
        try
        {
            // The remembered patterns travel with the answer to the runtime.
            await Runtime.RespondToApprovalAsync(AgentId, requestId, decision, rememberPatterns);
        }
        catch (Exception ex)
        {
            // Bumped before the notification so the remount happens on the refresh that follows.
            _decisionAttempt++;
            await MessageBus.PublishAsync(new AddNotification($"Could not answer the agent: {ex.Message}", Severity.Error));
        }

        await RefreshAsync();
    }

    // A timeout means the agent did not acknowledge the change in time.
    private async Task ChangeModeAsync(AgentPermissionMode mode)
    {
        try
        {
            await Runtime.SetPermissionModeAsync(AgentId, mode);
        }
        catch (TimeoutException)
        {
            // A timeout is a warning, not an error, because the change may still take effect.
            await MessageBus.PublishAsync(new AddNotification("The agent did not acknowledge the permission mode change.", Severity.Warning));
        }
        catch (Exception ex)
        {
            await MessageBus.PublishAsync(new AddNotification($"Could not change the permission mode: {ex.Message}", Severity.Error));
        }

        await RefreshAsync();
    }

    private async Task ChangeModelAsync(AgentModel model)
    {
        try
        {
            await Runtime.SetModelAsync(AgentId, model);
        }
        catch (Exception ex)
        {
            await MessageBus.PublishAsync(new AddNotification($"Could not change the model: {ex.Message}", Severity.Error));
        }

        await RefreshAsync();
    }

    private async Task InterruptAsync()
    {
        try
        {
            // Unlike the other actions, no refresh follows; the page updates when the runtime's
            // events arrive.
            await Runtime.InterruptAsync(AgentId);
        }
        catch (Exception ex)
        {
            await MessageBus.PublishAsync(new AddNotification($"Could not interrupt the agent: {ex.Message}", Severity.Error));
        }
    }

    private async Task StopAsync()
    {
        try
        {
            await SessionService.StopSessionAsync(AgentId);
            // Runs only after the stop succeeds, so the host leaves the page only for a stopped
            // agent.
            await OnStopped.InvokeAsync();
        }
        catch (Exception ex)
        {
            await MessageBus.PublishAsync(new AddNotification($"Could not stop the agent: {ex.Message}", Severity.Error));
        }

        await RefreshAsync();
    }

    // Every agent event refreshes the page from a fresh snapshot (the runtime still owns
    // turn state; this is a projection). A disposed instance, or an event for another
    // agent, is a no-op rather than a runtime round trip.
    private async Task HandleAgentEvent(Guid agentId)
    {
        if (_disposed || agentId != AgentId)
        {
            return;
        }

        await RefreshAsync();
        // Needed because this runs from a message bus consumer, not a UI event, so Blazor does not
        // re-render on its own.
        StateHasChanged();
    }

    protected override Task Consume(AgentTranscriptEvent message, CancellationToken cancellationToken)
        => HandleAgentEvent(message.AgentId);

    /// <summary>
    /// State changes carry the id as SessionId, which is the same id as AgentId here.
    /// </summary>
    protected override Task Consume(AgentStateChangedEvent message, CancellationToken cancellationToken)
        => HandleAgentEvent(message.SessionId);

    protected override Task Consume(AgentApprovalRequestedEvent message, CancellationToken cancellationToken)
        => HandleAgentEvent(message.AgentId);

    // The runtime cleared a pending approval or question on its own; refreshing keeps the
    // callout from staying rendered for a request that no longer exists.
    protected override Task Consume(AgentAttentionClearedEvent message, CancellationToken cancellationToken)
        => HandleAgentEvent(message.AgentId);
}

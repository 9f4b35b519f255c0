/*
 * Hosts live agent conversations in process and turns their events into persisted session state,
 * transcript entries, attention flags and bus messages. Starting or resuming an agent resolves its
 * worktree, builds conversation options, asks the factory for a conversation and registers it in a
 * concurrent map keyed by agent id. A background loop then reads the conversation's event channel.
 * Public calls such as sending a message, answering an approval or changing the model look the
 * agent up in that map and act on its conversation. Ending an agent by stop, completion, send
 * failure or disposal removes it from the map, records why, disposes the conversation and awaits
 * the loop, which writes the final state when the conversation reports it has ended. For agents
 * not in the map, snapshots fall back to the transcript store and then to an optional provider
 * history reader.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using Cerberus.Core.Agents.Events;
using Cerberus.Core.Persistence;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Terminals;
using Cerberus.Core.Worktrees;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Mythetech.Agents.Approvals;
using Mythetech.Agents.Conversations;
using Mythetech.Agents.Memory;
using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Agents.Services;

/// <summary>
/// Besides the injected services, the only mutable fields are the agent map and the disposed flag.
/// Each RunningAgent's AgentSession is changed and upserted both by public calls and by the event
/// loop.
/// </summary>
internal sealed class AgentRuntime : IAgentRuntime, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on the entries handed back to callers. Live transcripts are trimmed by Tail, and
    /// the store and history reader are asked for at most this many, so a conversation of 620
    /// entries is shown as its last 500.
    /// </summary>
    internal const int TranscriptCap = 500;

    /// <summary>
    /// Fixed texts for system notes. The first stands in for history when a resumed agent has none
    /// recorded; the second is appended after an interrupt.
    /// </summary>
    private const string ResumedWithoutTranscriptText = "Resumed. Earlier messages are unavailable.";
    private const string InterruptedText = "Interrupted.";

    private readonly IAgentConversationFactory _conversationFactory;
    private readonly IWorktreeService _worktreeService;
    private readonly IAgentSessionRepository _repository;
    private readonly IAgentTranscriptStore _transcriptStore;
    private readonly IMessageBus _messageBus;
    private readonly ISettingsProvider _settingsProvider;
    /// <summary>
    /// Optional. Without it, resumes and snapshots of sessions with no stored transcript get no
    /// history at all.
    /// </summary>
    private readonly IAgentHistoryReader? _historyReader;
    private readonly ILogger<AgentRuntime> _logger;
    /// <summary>
    /// Optional. When absent, agents are launched without host tools.
    /// </summary>
    private readonly ICerberusToolServer? _toolServer;

    /// <summary>
    /// Live agents by session id. An entry exists from a successful launch until stop, complete,
    /// failure, disposal or the conversation-ended event removes it. Whoever wins the TryRemove
    /// owns ending that agent, so the others return quietly.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, RunningAgent> _agents = new();
    /// <summary>
    /// Starts at 0; DisposeAsync sets it to 1 with Interlocked, and StopAsync reads it with
    /// Volatile.
    /// </summary>
    private int _disposed;

    public AgentRuntime(
        IAgentConversationFactory conversationFactory,
        IWorktreeService worktreeService,
        IAgentSessionRepository repository,
        IAgentTranscriptStore transcriptStore,
        IMessageBus messageBus,
        ISettingsProvider settingsProvider,
        ILogger<AgentRuntime> logger,
        IAgentHistoryReader? historyReader = null,
        ICerberusToolServer? toolServer = null)
    {
        _toolServer = toolServer;
        _conversationFactory = conversationFactory;
        _worktreeService = worktreeService;
        _repository = repository;
        _transcriptStore = transcriptStore;
        _messageBus = messageBus;
        _settingsProvider = settingsProvider;
        _historyReader = historyReader;
        _logger = logger;
    }

    // ---- lifecycle ----

    public async Task StartAsync(
        AgentSession agent, string? initialPrompt, string? launchNote = null, CancellationToken ct = default)
    {
        // Order: resolve the worktree (throws if missing), build options, optionally add and
        // record a launch note, launch, then either mark Idle or send the first prompt.
        ArgumentNullException.ThrowIfNull(agent);

        var worktree = await _worktreeService.GetWorktreeAsync(agent.WorktreeId, ct)
                       ?? throw new InvalidOperationException(
                           $"Worktree {agent.WorktreeId} for agent {agent.Name} was not found.");

        var options = await OptionsForAsync(agent, worktree.Path, ct);

        if (!string.IsNullOrWhiteSpace(launchNote))
        {
            var note = SystemNote(launchNote);
            // The note becomes the conversation's only prior entry, so a fresh start carries no
            // earlier history.
            options = options with { PriorEntries = [note] };
            try
            {
                // Recorded before launch, so the note is stored and published even if the launch
                // that follows throws.
                await RecordEntryAsync(agent, note);
            }
            catch (Exception e)
            {
                // Recording must not abort launching the agent
                _logger.LogWarning(e, "Storing the launch note for agent {AgentId} failed", agent.Id);
            }
        }

        // Throws if the agent is already running or the factory fails; in the factory case the
        // session has already been persisted as Errored.
        var running = await LaunchAsync(agent, options, ct);

        if (string.IsNullOrWhiteSpace(initialPrompt))
        {
            // No turn is started here, so Idle is written directly instead of waiting for a status
            // event from the conversation.
            await SetStateAsync(agent, SessionState.Idle);
            return;
        }

        try
        {
            await SendUserTurnAsync(running, initialPrompt, ct);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            // Only IO and disposal failures are treated as a dead conversation. FailAsync removes
            // the agent, ends it with reason Failure and persists Errored with this message before
            // the exception reaches the caller. Other exceptions propagate and leave the agent
            // registered.
            await FailAsync(running, $"Could not send the initial prompt: {e.Message}");
            throw;
        }
    }

    public async Task ResumeAsync(AgentSession agent, string? message = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(agent);

        var worktree = await _worktreeService.GetWorktreeAsync(agent.WorktreeId, ct)
                       ?? throw new InvalidOperationException(
                           $"Worktree {agent.WorktreeId} for agent {agent.Name} was not found.");

        // Prefer what the transcript store recorded, falling back to the conversation log
        // the model provider wrote for sessions that predate the store
        var prior = await ResolveHistoryAsync(agent, worktree.Path, ct);
        // An empty history is replaced by a single system note, so the resumed conversation shows
        // that earlier messages are missing.
        var notices = prior.Count > 0
            ? prior
            : [SystemNote(ResumedWithoutTranscriptText)];

        // The resolved history becomes the prior entries. With 3 stored entries, the conversation
        // starts with those 3.
        var options = (await OptionsForAsync(agent, worktree.Path, ct)) with { PriorEntries = notices };
        var running = await LaunchAsync(agent, options, ct);

        // As in StartAsync: without a message no turn starts, so the agent is marked Idle at once
        // rather than keeping the state it had before.
        if (string.IsNullOrWhiteSpace(message))
        {
            await SetStateAsync(agent, SessionState.Idle);
        }
        else
        {
            try
            {
                await SendUserTurnAsync(running, message, ct);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException)
            {
                await FailAsync(running, $"Could not send the message: {e.Message}");
                throw;
            }
        }
    }

    public async Task SendMessageAsync(Guid agentId, string text, CancellationToken ct = default)
    {
        // Blank text throws before the lookup, and GetRunning throws for an agent that is not in
        // the map.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);

        var running = GetRunning(agentId);
        try
        {
            await SendUserTurnAsync(running, text, ct);
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException)
        {
            await FailAsync(running, $"Could not send the message: {e.Message}");
            throw;
        }
    }

    public async Task RespondToApprovalAsync(
        Guid agentId, string requestId, ApprovalDecision decision,
        IReadOnlyList<string>? rememberPatterns = null, CancellationToken ct = default)
    {
        var running = GetRunning(agentId);

        // Capture the pending request before the conversation clears it, so the patterns
        // belong to the request that was actually answered
        var approved = running.Conversation.PendingApproval;

        // The conversation is answered before attention is cleared, so a failing response leaves
        // the attention flag up.
        await running.Conversation.RespondToApprovalAsync(requestId, decision, ct);
        await ClearApprovalAttentionAsync(running.Agent);

        // "Always allow" grows the shell auto-approve list only when the patterns
        // are the ones that were offered for this approval
        if (decision.Allow
            && rememberPatterns is { Count: > 0 }
            && approved is { RequestId: var answered, Tool.Kind: AgentToolKind.Shell }
            && answered == requestId)
        {
            // Reached only when the answer allows, patterns were given, the captured pending
            // request was a shell tool and its id equals requestId. If a different request was
            // pending, the patterns are dropped.
            await RememberShellPatternsAsync(rememberPatterns);
        }
    }

    public IReadOnlyList<string> AllowAlwaysPatterns(Guid agentId, PendingApproval approval)
    {
        // Suggestions exist only for shell tools of a running agent; every other case yields an
        // empty list.
        if (approval.Tool.Kind != AgentToolKind.Shell || !_agents.TryGetValue(agentId, out var running))
        {
            return [];
        }

        // Built from the current newline-separated auto-approve setting, or from an empty string
        // when no settings exist, and asked for suggestions relative to the agent's working
        // directory.
        var patterns = new ShellCommandPatterns(_settingsProvider.GetSettings<AgentSettings>()?.AutoApprovePatterns ?? "");
        return patterns.Suggest(approval.Tool.Command, running.WorkingDirectory);
    }

    public async Task SetPermissionModeAsync(
        Guid agentId, AgentPermissionMode mode, CancellationToken ct = default)
    {
        var running = GetRunning(agentId);
        // The conversation is changed first. Only if that succeeds is the session record updated
        // and upserted, so a failure leaves the stored mode unchanged. SetModelAsync follows the
        // same order.
        await running.Conversation.SetPermissionModeAsync(mode, ct);
        running.Agent.PermissionMode = mode;
        await _repository.UpsertAsync(running.Agent);
    }

    public async Task SetModelAsync(Guid agentId, AgentModel model, CancellationToken ct = default)
    {
        var running = GetRunning(agentId);
        await running.Conversation.SetModelAsync(model, ct);
        running.Agent.ModelId = model.Id;
        await _repository.UpsertAsync(running.Agent);
    }

    public async Task InterruptAsync(Guid agentId, CancellationToken ct = default)
    {
        var running = GetRunning(agentId);
        // Marking the turn before interrupting means it is already flagged when the conversation
        // reacts to the interrupt. The note is added only after the interrupt call returns.
        running.Turn.MarkInterrupted();
        await running.Conversation.InterruptAsync(ct);
        running.Conversation.AddNote(InterruptedText);
    }

    public async Task StopAsync(Guid agentId, CancellationToken ct = default)
    {
        // Disposal ends every agent itself, so a late stop for one already gone does nothing
        if (Volatile.Read(ref _disposed) == 1 && !_agents.ContainsKey(agentId))
        {
            return;
        }
        if (!_agents.TryRemove(agentId, out var running))
        {
            return;
        }
        // The reason is set before ending because HandleEndedAsync and EndOpenTurn read it on the
        // loop. UserStop leads to Terminated and a closed turn tagged stopped.
        running.EndReason = AgentEndReason.UserStop;
        await EndAsync(running);
    }

    public async Task CompleteAsync(Guid agentId, CancellationToken ct = default)
    {
        if (!_agents.TryRemove(agentId, out var running))
        {
            return; // already gone; a finish with nothing running is a harmless duplicate
        }
        // Completed makes HandleEndedAsync write Completed rather than Terminated once the
        // conversation reports it was stopped.
        running.EndReason = AgentEndReason.Completed;
        await EndAsync(running);
    }

    /// <summary>
    /// True only between a successful launch and the agent's removal from the map.
    /// </summary>
    public bool IsActive(Guid agentId) => _agents.ContainsKey(agentId);

    // ---- inspection ----

    public IReadOnlyList<AgentEntry> GetTranscript(Guid agentId)
    {
        if (!_agents.TryGetValue(agentId, out var running))
        {
            return [];
        }
        // Returns at most the last TranscriptCap entries of the live conversation. An unknown
        // agent gives an empty list rather than an exception.
        return Tail(running.Conversation.Entries);
    }

    public async Task<AgentSnapshot> GetSnapshotAsync(Guid agentId, CancellationToken ct = default)
    {
        if (_agents.TryGetValue(agentId, out var running))
        {
            var conversation = running.Conversation;
            return new AgentSnapshot(Tail(conversation.Entries), conversation.PendingApproval, conversation.Status);
        }

        // Not running in-process: surface the recorded transcript so the panel is not empty
        var agent = await _repository.GetAsync(agentId);
        // Without a session record there is no worktree to look up, so only the store is read.
        // With one, ResolveHistoryAsync may also fall back to provider history, looking up the
        // worktree path itself because null is passed.
        var entries = agent is null
            ? await _transcriptStore.ReadAsync(agentId, TranscriptCap, ct)
            : await ResolveHistoryAsync(agent, null, ct);

        // Only the entries differ from the empty snapshot.
        return AgentSnapshot.Empty with { Entries = entries };
    }

    public PendingApproval? GetPendingApproval(Guid agentId)
    {
        return _agents.TryGetValue(agentId, out var running) ? running.Conversation.PendingApproval : null;
    }

    public async ValueTask DisposeAsync()
    {
        // Set before stopping anything, so a StopAsync racing with shutdown sees the flag.
        Interlocked.Exchange(ref _disposed, 1);

        // End every agent before the host tears the turn activity sources down, so their
        // last spans are still delivered rather than dropped
        await Task.WhenAll(_agents.Keys.ToList().Select(StopDuringDisposalAsync).ToList());
    }

    private async Task StopDuringDisposalAsync(Guid agentId)
    {
        // Shares the TryRemove race with StopAsync, CompleteAsync, FailAsync and HandleEndedAsync,
        // so an agent already removed by one of them is skipped.
        if (!_agents.TryRemove(agentId, out var running))
        {
            return;
        }
        // Disposal makes EndOpenTurn close an open turn as app_exit. HandleEndedAsync writes no
        // state when the conversation reports a stop for this reason.
        running.EndReason = AgentEndReason.Disposal;
        await EndAsync(running);
    }

    // ---- history ----

    /// <summary>
    /// Earlier conversation for an agent the runtime is not holding: the transcript store
    /// first, falling back to the conversation the model provider wrote for sessions that
    /// predate the store.
    /// </summary>
    private async Task<IReadOnlyList<AgentEntry>> ResolveHistoryAsync(
        AgentSession agent, string? workingDirectory, CancellationToken ct)
    {
        // Any non-empty store result wins outright, so store and provider history are never
        // merged.
        var stored = await _transcriptStore.ReadAsync(agent.Id, TranscriptCap, ct);
        if (stored.Count > 0)
        {
            return stored;
        }
        return await ReadProviderHistoryAsync(agent, workingDirectory, ct);
    }

    private async Task<IReadOnlyList<AgentEntry>> ReadProviderHistoryAsync(
        AgentSession agent, string? workingDirectory, CancellationToken ct)
    {
        if (_historyReader is null)
        {
            return [];
        }

        // Callers that already know the worktree path pass it; otherwise it is looked up. A
        // missing worktree, or a path no longer on disk, yields an empty history.
        workingDirectory ??= (await _worktreeService.GetWorktreeAsync(agent.WorktreeId, ct))?.Path;
        if (workingDirectory is null || !Directory.Exists(workingDirectory))
        {
            return [];
        }

        return await _historyReader.ReadAsync(agent, workingDirectory, TranscriptCap, ct);
    }

    // ---- helpers ----

    private RunningAgent GetRunning(Guid agentId)
    {
        // Used by every operation that needs a live agent. It throws instead of returning null, so
        // callers never act on an absent conversation.
        if (!_agents.TryGetValue(agentId, out var running))
        {
            throw new InvalidOperationException($"Agent {agentId} is not active.");
        }
        return running;
    }

    private async Task<AgentConversationOptions> OptionsForAsync(
        AgentSession agent, string workingDirectory, CancellationToken ct)
    {
        // Model, working directory, permission mode and effort come straight from the session
        // record. The appendix and host tools are then layered on with record copies.
        var options = new AgentConversationOptions(
            agent.GetModel(), workingDirectory, agent.PermissionMode, agent.Effort);

        // A task agent is told to call finish_task: without it the runtime has no way of
        // knowing the work is done, and the agent sits there waiting for a human
        if (agent.AssignedTaskId is not null)
        {
            // Run agents and session agents get different appendices, and only run agents are told
            // about needs_planning. Agents without an assigned task get no appendix.
            options = options with
            {
                SystemPromptAppendix = agent.IsRunAgent
                    ? "You are working on a Cerberus run: one instruction, in this worktree, on this branch. "
                      + "Commit your work as you go. When it is complete and committed, call the finish_task tool "
                      + "with the task id and a short summary of what you did. "
                      + "If you need a decision from the person that a short answer settles, ask and stop, "
                      + "without calling finish_task. "
                      + "If the instruction turns out to need planning, because it needs several branches or repos "
                      + "or is much bigger than it suggests, call the needs_planning tool with the task id, why, "
                      + "and what you found, before changing anything."
                    : "You are one of the agents in a Cerberus session. "
                      + "When the task is complete and your changes are committed, call the finish_task tool "
                      + "with the task id and a short summary of what you did. "
                      + "If you need a decision from the person, ask and stop, without calling finish_task."
            };
        }

        // The host's own tools are offered to the agent when a tool server is available
        if (_toolServer is not null)
        {
            // A null result leaves HostTools at its default.
            var hostTools = await _toolServer.GetHostToolsAsync(ct);
            if (hostTools is not null)
            {
                options = options with { HostTools = hostTools };
            }
        }

        return options;
    }

    /// <summary>
    /// Public entry for callers outside the loop. It does nothing for agents that are not running;
    /// otherwise the private overload persists and publishes the attention.
    /// </summary>
    public async Task RaiseAttentionAsync(Guid agentId, AttentionType type, string reason)
    {
        if (_agents.TryGetValue(agentId, out var running))
        {
            await RaiseAttentionAsync(running.Agent, type, reason);
        }
    }

    private async Task<RunningAgent> LaunchAsync(
        AgentSession agent, AgentConversationOptions options, CancellationToken ct)
    {
        // An early check that fails before a conversation is started. The TryAdd below is what
        // settles a race between two launches.
        if (_agents.ContainsKey(agent.Id))
        {
            throw new InvalidOperationException($"Agent {agent.Id} is already running.");
        }

        // Leftovers from an earlier run are cleared in memory and reach the repository with the
        // next upsert.
        agent.LastError = null;
        agent.CompletedAt = null;

        IAgentConversation conversation;
        try
        {
            conversation = await _conversationFactory.StartAsync(options, ct);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Starting agent {AgentId} failed", agent.Id);
            // On a factory failure, Errored is persisted with the message, CompletedAt is stamped,
            // the state change is published and the exception rethrown. Nothing is added to the
            // map.
            await PersistStateAsync(agent, SessionState.Errored, e.Message);
            throw;
        }

        var running = new RunningAgent(agent, conversation, options.WorkingDirectory);
        if (!_agents.TryAdd(agent.Id, running))
        {
            // Another launch for the same agent got there first
            try
            {
                // The losing conversation is disposed so it does not outlive the failed launch. A
                // disposal error is only logged, so the caller still gets the already-running
                // exception.
                await conversation.DisposeAsync();
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Disposing the losing conversation for agent {AgentId} failed", agent.Id);
            }
            throw new InvalidOperationException($"Agent {agent.Id} is already running.");
        }

        // The loop starts only after the agent is in the map, so the removal in HandleEndedAsync
        // finds the entry. EndAsync awaits this task.
        running.Loop = RunLoopAsync(running);
        return running;
    }

    private async Task SendUserTurnAsync(RunningAgent running, string text, CancellationToken ct)
    {
        // The turn is opened before sending, so it is already open when this turn's events are
        // handled. State moves to Running, and attention clears, only if SendAsync returns without
        // throwing.
        running.Turn.Begin(running.Agent);
        await running.Conversation.SendAsync(text, ct);
        await SetStateIfChangedAsync(running.Agent, SessionState.Running);
        await ClearAttentionAsync(running.Agent);
    }

    private async Task EndAsync(RunningAgent running)
    {
        try
        {
            // A disposal error is logged and does not skip the wait below. That wait is what makes
            // every ending call return only after the loop has handled the final events.
            await running.Conversation.DisposeAsync();
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Stopping agent {AgentId} failed", running.Agent.Id);
        }
        // The loop finishes once the events channel completes and marks the end state
        await running.Loop;
    }

    private async Task FailAsync(RunningAgent running, string message)
    {
        // The key/value overload removes only if the map still holds this exact instance. A
        // failure from an old instance therefore cannot evict a newer launch of the same agent,
        // and a lost race changes nothing.
        if (!_agents.TryRemove(new KeyValuePair<Guid, RunningAgent>(running.Agent.Id, running)))
        {
            return;
        }
        running.FailureMessage = message;
        running.EndReason = AgentEndReason.Failure;
        await EndAsync(running);
        // Written after the loop has finished, so Errored replaces whatever state the loop wrote
        // last.
        await SetStateAsync(running.Agent, SessionState.Errored, message);
    }

    // ---- event processing ----

    /// <summary>
    /// Processes conversation events for a running agent until its event stream completes.
    /// </summary>
    private async Task RunLoopAsync(RunningAgent running)
    {
        try
        {
            // No cancellation token is passed, so the loop ends only when the conversation
            // completes its event channel or reading throws.
            await foreach (var evt in running.Conversation.Events.ReadAllAsync())
            {
                // Whatever runs while handling the event runs under the turn activity,
                // so the spans it produces nest in the trace
                Activity.Current = running.Turn.Current;
                try
                {
                    await HandleEventAsync(running, evt);
                }
                catch (Exception e)
                {
                    // One event failing to apply must not orphan the whole conversation
                    _logger.LogError(e, "Agent {AgentId} failed to handle a {EventType}",
                        running.Agent.Id, evt.GetType().Name);
                }
                finally
                {
                    // Cleared after each event, so this loop's ambient activity does not leak into
                    // the next event or past the loop.
                    Activity.Current = null;
                }
            }
        }
        catch (Exception e)
        {
            // A failure in reading is logged and the code goes on to the cleanup below, so the
            // Loop task that EndAsync awaits does not fault.
            _logger.LogError(e, "Agent {AgentId} event loop ended unexpectedly", running.Agent.Id);
        }

        // Closing the conversation again covers the abnormal way out of the loop
        try
        {
            await running.Conversation.DisposeAsync();
        }
        catch (Exception e)
        {
            _logger.LogDebug(e, "Disposing the conversation for agent {AgentId} after it ended failed", running.Agent.Id);
        }
    }

    private async Task HandleEventAsync(RunningAgent running, AgentConversationEvent evt)
    {
        var agent = running.Agent;

        switch (evt)
        {
            case EntryAdded added:
                // Added and replaced entries both go through the same store upsert and bus
                // publication.
                await RecordEntryAsync(agent, added.Entry);
                break;

            case EntryReplaced replaced:
                await RecordEntryAsync(agent, replaced.Entry);
                break;

            case SessionIdChanged sessionChanged:
                // The provider's session id is persisted as soon as it changes.
                agent.ProviderSessionId = sessionChanged.SessionId;
                await _repository.UpsertAsync(agent);
                break;

            case StatusChanged { Status: AgentConversationStatus.Working or AgentConversationStatus.Starting }:
                // SendUserTurnAsync already moved a user turn to Running; everything else
                // (the opening turn, turns started elsewhere) does it here
                await SetStateIfChangedAsync(agent, SessionState.Running);
                break;

            case StatusChanged { Status: AgentConversationStatus.Idle }:
                await SetStateIfChangedAsync(agent, SessionState.Idle);
                // The turn is closed as a normal finish only after the Idle state is persisted.
                running.Turn.EndIdle(agent);
                break;

            case StatusChanged { Status: AgentConversationStatus.Errored } errored:
                // A null error text falls back to a generic message, which becomes LastError, the
                // attention reason and the turn's error description.
                var errorMessage = errored.Error ?? "The agent reported an error.";
                await SetStateAsync(agent, SessionState.Errored, errorMessage);
                await RaiseAttentionAsync(agent, AttentionType.Error, errorMessage);
                running.Turn.End(agent, "errored", ActivityStatusCode.Error,
                    AgentTurn.ErrorDescription(errorMessage));
                break;

            case ApprovalRequested requested:
            {
                var approval = requested.Approval;
                // The turn records which tool is waiting. The question flag chooses both the
                // reason and the attention type: a tool call named run gives
                // WaitingForConfirmation with "The agent wants to run run."
                running.Turn.ApprovalRequested(approval.ToolCall.Name);
                var reason = approval.IsQuestion
                    ? "The agent asked a question."
                    : $"The agent wants to run {approval.ToolCall.Name}.";

                await RaiseAttentionAsync(
                    agent,
                    approval.IsQuestion ? AttentionType.NeedsClarification : AttentionType.WaitingForConfirmation,
                    reason);

                // The request itself crosses the bus so the UI layer can present it
                await _messageBus.PublishAsync(new AgentApprovalRequestedEvent(agent.Id, approval));
                break;
            }

            case ApprovalResolved:
                // Clears only approval-related attention, so an error raised earlier stays
                // visible.
                running.Turn.ApprovalResolved();
                await ClearApprovalAttentionAsync(agent);
                break;

            case UsageChanged usageChanged:
                // Usage is treated as cumulative for this conversation and added to the totals the
                // session had at launch. A baseline of 1.50 USD and 3 turns plus usage of 0.25 USD
                // and 2 turns stores 1.75 and 5.
                agent.TotalCostUsd = running.BaselineCostUsd + usageChanged.Usage.CostUsd;
                agent.TurnCount = running.BaselineTurns + usageChanged.Usage.Turns;
                await _repository.UpsertAsync(agent);
                break;

            case ConversationEnded ended:
                await HandleEndedAsync(running, ended);
                break;
        }
    }

    private async Task HandleEndedAsync(RunningAgent running, ConversationEnded ended)
    {
        var agent = running.Agent;

        // Removes only this instance. It is a no-op if StopAsync, CompleteAsync, FailAsync or
        // disposal already removed it.
        _agents.TryRemove(new KeyValuePair<Guid, RunningAgent>(agent.Id, running));

        // A turn that never reached a conclusion ends as one of its own, not as an error
        EndOpenTurn(running, ended);

        // For a reported stop, state is written only for UserStop or Completed. Disposal leaves
        // the state as it was, and Failure leaves it to FailAsync, which writes Errored after the
        // loop.
        if (ended.Stopped)
        {
            if (running.EndReason is AgentEndReason.UserStop or AgentEndReason.Completed)
            {
                await ClearAttentionAsync(agent);
                await SetStateAsync(agent, running.EndReason == AgentEndReason.Completed
                    ? SessionState.Completed
                    : SessionState.Terminated);
            }
            return;
        }

        // An end nobody asked for writes Terminated only for exit code 0 on an agent not already
        // Errored. Any other exit code leaves the last state in place.
        if (ended.ExitCode == 0 && agent.State != SessionState.Errored)
        {
            await ClearAttentionAsync(agent);
            await SetStateAsync(agent, SessionState.Terminated);
        }
    }

    /// <summary>
    /// Closes the turn when its agent goes away while the turn is still open, tagging the
    /// span with why: an explicit stop, a finish, app exit, or a process that died.
    /// </summary>
    private static void EndOpenTurn(RunningAgent running, ConversationEnded ended)
    {
        var agent = running.Agent;
        // None means nothing in the runtime asked for the end, so the default case reports the
        // exit code, for example "The agent's process exited with code 1 during the turn".
        switch (running.EndReason)
        {
            case AgentEndReason.UserStop or AgentEndReason.Completed:
                running.Turn.End(agent, "stopped");
                break;
            case AgentEndReason.Disposal:
                running.Turn.End(agent, "app_exit");
                break;
            case AgentEndReason.Failure:
                running.Turn.End(agent, "failed", ActivityStatusCode.Error, running.FailureMessage);
                break;
            default:
                running.Turn.End(agent, "failed", ActivityStatusCode.Error,
                    $"The agent's process exited with code {ended.ExitCode} during the turn");
                break;
        }
    }

    // ---- persistence helpers ----

    private async Task RecordEntryAsync(AgentSession agent, AgentEntry entry)
    {
        // The store write comes first; if it throws, nothing is published.
        await _transcriptStore.UpsertAsync(agent.Id, entry);
        await _messageBus.PublishAsync(new AgentTranscriptEvent(agent.Id, entry));
    }

    private async Task RememberShellPatternsAsync(IReadOnlyList<string> patterns)
    {
        // Without a settings object nothing is remembered.
        var settings = _settingsProvider.GetSettings<AgentSettings>();
        if (settings is null)
        {
            return;
        }

        // The setting holds one pattern per line. Blank lines are dropped and whitespace trimmed,
        // so a save rewrites the whole setting in that normalized form.
        var lines = settings.AutoApprovePatterns
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        // Matching is case-insensitive, so with "git status" stored, "Git Status" is not added
        // again.
        var added = patterns.Where(pattern => !lines.Contains(pattern, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (added.Count == 0)
        {
            return;
        }

        lines.AddRange(added);
        settings.AutoApprovePatterns = string.Join('\n', lines);
        // The settings are marked dirty and the change is announced only when at least one pattern
        // was added.
        settings.MarkDirty();
        await _settingsProvider.NotifySettingsChangedAsync(settings);
    }

    private static IReadOnlyList<AgentEntry> Tail(IReadOnlyList<AgentEntry> entries)
    {
        // Skip keeps the newest entries. A list at or under the cap is returned as is, without a
        // copy.
        return entries.Count > TranscriptCap ? entries.Skip(entries.Count - TranscriptCap).ToList() : entries;
    }

    private static bool IsConversationContent(AgentEntry entry) => entry.Role != AgentEntryRole.System;

    private static AgentEntry SystemNote(string text)
    {
        // Each note gets a fresh id and the current UTC time, so two notes with the same text stay
        // separate entries.
        return new AgentEntry
        {
            Id = Guid.NewGuid(),
            Role = AgentEntryRole.System,
            Contents = [new TextContent(text)],
            Timestamp = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Writes and publishes even when the state is unchanged, unlike SetStateIfChangedAsync.
    /// </summary>
    private Task SetStateAsync(AgentSession agent, SessionState state, string? error = null)
        => PersistStateAsync(agent, state, error);

    private async Task SetStateIfChangedAsync(AgentSession agent, SessionState state)
    {
        // Skips both the upsert and the state event when the state already matches, so repeated
        // Working events cause no writes.
        if (agent.State != state)
        {
            await PersistStateAsync(agent, state, null);
        }
    }

    private async Task PersistStateAsync(AgentSession agent, SessionState state, string? error)
    {
        agent.State = state;
        // A null error keeps the previous LastError rather than clearing it; only LaunchAsync
        // clears it.
        if (error is not null)
        {
            agent.LastError = error;
        }
        // Terminal states stamp CompletedAt and overwrite any earlier stamp, so Terminated
        // followed by Errored from FailAsync keeps the later time.
        if (state is SessionState.Completed or SessionState.Terminated or SessionState.Errored)
        {
            agent.CompletedAt = DateTime.UtcNow;
        }
        await _repository.UpsertAsync(agent);
        await _messageBus.PublishAsync(new AgentStateChangedEvent(agent.Id, state));
    }

    private async Task RaiseAttentionAsync(AgentSession agent, AttentionType type, string reason)
    {
        // There is one attention slot per agent, so a new attention replaces the current one.
        agent.NeedsAttention = true;
        agent.AttentionType = type;
        agent.AttentionReason = reason;
        agent.AttentionSince = DateTime.UtcNow;
        await _repository.UpsertAsync(agent);
        await _messageBus.PublishAsync(new AgentAttentionEvent(
            agent.Id, agent.SessionId, type, reason, agent.AssignedTaskId));
    }

    private async Task ClearApprovalAttentionAsync(AgentSession agent)
    {
        // Only the attention an approval request raised; other attention stays up
        if (agent.AttentionType is AttentionType.WaitingForConfirmation or AttentionType.NeedsClarification)
        {
            await ClearAttentionAsync(agent);
        }
    }

    private async Task ClearAttentionAsync(AgentSession agent)
    {
        // Returns without an upsert or event when no attention is raised.
        if (!agent.NeedsAttention)
        {
            return;
        }
        agent.NeedsAttention = false;
        agent.AttentionType = null;
        agent.AttentionReason = null;
        agent.AttentionSince = null;
        await _repository.UpsertAsync(agent);
        await _messageBus.PublishAsync(new AgentAttentionClearedEvent(agent.Id, agent.SessionId));
    }

    /// <summary>
    /// None marks an end the runtime did not request.
    /// </summary>
    private enum AgentEndReason { None, UserStop, Completed, Disposal, Failure }

    private sealed class RunningAgent
    {
        /// <summary>
        /// Volatile because the ending caller writes the reason while the event loop reads it in
        /// HandleEndedAsync and EndOpenTurn.
        /// </summary>
        private volatile AgentEndReason _endReason;

        public RunningAgent(AgentSession agent, IAgentConversation conversation, string workingDirectory)
        {
            Agent = agent;
            Conversation = conversation;
            WorkingDirectory = workingDirectory;
            // Totals captured at launch; UsageChanged adds the conversation's usage to them.
            BaselineCostUsd = agent.TotalCostUsd;
            BaselineTurns = agent.TurnCount;
        }

        public AgentSession Agent { get; }
        public IAgentConversation Conversation { get; }
        public string WorkingDirectory { get; }
        public double BaselineCostUsd { get; }
        public int BaselineTurns { get; }
        /// <summary>
        /// Already completed until LaunchAsync assigns the real loop, so awaiting it before then
        /// returns at once.
        /// </summary>
        public Task Loop { get; set; } = Task.CompletedTask;
        /// <summary>
        /// One turn tracker per launch, shared by sends, interrupts and the event loop.
        /// </summary>
        public AgentTurn Turn { get; } = new();
        public string? FailureMessage { get; set; }

        public AgentEndReason EndReason
        {
            get => _endReason;
            set => _endReason = value;
        }
    }
}

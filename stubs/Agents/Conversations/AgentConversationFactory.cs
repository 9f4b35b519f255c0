// Stand-in for outside code (Mythetech.Agents conversations): starts a conversation for the model's provider.
using System.Threading.Channels;
using Microsoft.Extensions.AI;
using Mythetech.Agents.Approvals;
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Memory;
using Mythetech.Agents.Models;
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Mythetech.Agents.Conversations;

internal sealed class AgentConversationFactory(IAgentProviderConfiguration configuration, LocalChatClient local,
    IAgentToolApprovalEvaluator? evaluator = null) : IAgentConversationFactory
{
    public async Task<IAgentConversation> StartAsync(AgentConversationOptions options, CancellationToken cancellationToken = default)
    {
        switch (options.Model.Provider)
        {
            case AgentModelProvider.ClaudeCode:
                var path = await ClaudeCli.FindAsync(await configuration.GetClaudeCliPathAsync(cancellationToken), cancellationToken)
                           ?? throw new InvalidOperationException("Claude Code was not found. Install the Claude CLI or set its path in Settings.");
                return await ClaudeCodeConversation.StartAsync(path, options, evaluator, cancellationToken);
            case AgentModelProvider.Local:
                return new LocalConversation(options, await configuration.GetLocalEndpointAsync(cancellationToken), local);
            default:
                throw new NotSupportedException($"{options.Model.Provider} models cannot run as agents here: this build makes no calls to that API.");
        }
    }
}

/// <summary>A chat with a model on the local OpenAI-compatible server: text only, no tools, so nothing needs approval.</summary>
internal sealed class LocalConversation(AgentConversationOptions options, Uri endpoint, LocalChatClient client) : IAgentConversation
{
    private readonly Channel<AgentConversationEvent> _events = Channel.CreateUnbounded<AgentConversationEvent>();
    private readonly ConversationLog _log = new(options.PriorEntries);
    private CancellationTokenSource _turn = new();
    private string _model = options.Model.Id;
    private int _turns;
    private int _disposed;

    public ChannelReader<AgentConversationEvent> Events => _events.Reader;
    public IReadOnlyList<AgentEntry> Entries => _log.Entries;
    public PendingApproval? PendingApproval => null;
    public AgentConversationStatus Status { get; private set; } = AgentConversationStatus.Idle;

    public Task SendAsync(string text, CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed == 1, this);
        Add(new AgentEntry { Role = AgentEntryRole.User, Contents = [new TextContent(text)] });
        SetStatus(AgentConversationStatus.Working);
        var messages = new List<(string, string)>();
        if (options.SystemPromptAppendix is { Length: > 0 } system) messages.Add(("system", system));
        messages.AddRange(_log.Entries.Where(e => e.Role is AgentEntryRole.User or AgentEntryRole.Assistant)
            .Select(e => (e.Role == AgentEntryRole.User ? "user" : "assistant", e.Text)));
        var turn = _turn.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var answer = await client.CompleteAsync(endpoint, _model, messages, null, turn);
                Add(new AgentEntry { Role = AgentEntryRole.Assistant, Contents = [new TextContent(answer)] });
                Publish(new UsageChanged(new AgentUsage(0, Interlocked.Increment(ref _turns))));
                SetStatus(AgentConversationStatus.Idle);
            }
            catch (OperationCanceledException) when (turn.IsCancellationRequested)
            {
                SetStatus(AgentConversationStatus.Idle);
            }
            catch (Exception ex)
            {
                SetStatus(AgentConversationStatus.Errored, ex.Message);
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    public Task RespondToApprovalAsync(string requestId, ApprovalDecision decision, CancellationToken cancellationToken = default) =>
        throw new InvalidOperationException($"No approval is pending with id {requestId}.");

    public Task SetPermissionModeAsync(AgentPermissionMode mode, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public Task SetModelAsync(AgentModel model, CancellationToken cancellationToken = default)
    {
        _model = model.Id;
        return Task.CompletedTask;
    }

    public Task InterruptAsync(CancellationToken cancellationToken = default)
    {
        var old = Interlocked.Exchange(ref _turn, new CancellationTokenSource());
        old.Cancel();
        return Task.CompletedTask;
    }

    public void AddNote(string text) => Add(new AgentEntry { Role = AgentEntryRole.System, Contents = [new TextContent(text)] });

    public ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _turn.Cancel();
            Publish(new ConversationEnded(true, null));
            _events.Writer.TryComplete();
        }
        return ValueTask.CompletedTask;
    }

    private void Add(AgentEntry entry)
    {
        _log.Add(entry);
        Publish(new EntryAdded(entry));
    }

    private void SetStatus(AgentConversationStatus status, string? error = null)
    {
        Status = status;
        Publish(new StatusChanged(status, error));
    }

    private void Publish(AgentConversationEvent evt) => _events.Writer.TryWrite(evt);
}

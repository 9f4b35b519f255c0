// Stand-in for outside code (Mythetech.Agents conversations): drives the `claude` CLI as a child process over JSON lines.
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.Extensions.AI;
using Mythetech.Agents.Approvals;
using Mythetech.Agents.Memory;
using Mythetech.Agents.Models;
using Mythetech.Agents.Protocols.ClaudeCode;

namespace Mythetech.Agents.Conversations;

/// <summary>
/// The agent mode of the CLI: <c>claude --input-format jsonl --output-format jsonl --session-id ID --permission-mode MODE
/// [--model M] [--effort E] [--append-system-prompt TEXT] [--mcp-config FILE --allowedTools mcp__NAME]</c>, run in the working directory.
/// <para>stdin, one JSON object a line: <c>{"type":"history","role":"user|assistant","text"}</c> (earlier context, before the first
/// message), <c>{"type":"user","text"}</c>, <c>{"type":"approval","id","allow","message","answer"}</c>, <c>{"type":"mode","mode"}</c>,
/// <c>{"type":"model","model"}</c>, <c>{"type":"interrupt"}</c>. End of stdin ends the CLI.</para>
/// <para>stdout: <c>{"type":"session","id"}</c>, <c>{"type":"text","text"}</c>, <c>{"type":"tool_use","id","name","kind":"file|shell|mcp","command"}</c>
/// (file and shell wait for an approval line with the same id), <c>{"type":"question","id","text"}</c> (waits likewise),
/// <c>{"type":"tool_result","id","output","is_error"}</c>, <c>{"type":"result","total_cost_usd","turns","is_error","error"}</c> (the turn ended).</para>
/// </summary>
internal sealed class ClaudeCodeConversation : IAgentConversation
{
    private readonly Channel<AgentConversationEvent> _events = Channel.CreateUnbounded<AgentConversationEvent>(new() { SingleReader = true });
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly ConversationLog _log;
    private readonly Process _process;
    private readonly string _workingDirectory;
    private readonly IAgentToolApprovalEvaluator? _evaluator;
    private readonly string? _mcpConfigFile;
    private readonly string _sessionId;
    private readonly Task _reader;
    private readonly Task _stderr;
    private string _stderrTail = "";
    private AgentPermissionMode _mode;
    private volatile bool _stopping;
    private Task? _disposal;

    private ClaudeCodeConversation(Process process, AgentConversationOptions options, string sessionId, string? mcpConfigFile,
        IAgentToolApprovalEvaluator? evaluator)
    {
        _process = process;
        _log = new ConversationLog(options.PriorEntries);
        _workingDirectory = options.WorkingDirectory;
        _mode = options.Mode;
        _evaluator = evaluator;
        _mcpConfigFile = mcpConfigFile;
        _sessionId = sessionId;
        _stderr = Task.Run(async () =>
        {
            try
            {
                while (await process.StandardError.ReadLineAsync() is { } line)
                    _stderrTail = (_stderrTail + line + "\n")[^Math.Min(2000, _stderrTail.Length + line.Length + 1)..];
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
            }
        });
        _reader = Task.Run(ReadLoopAsync);
    }

    public static async Task<IAgentConversation> StartAsync(string cliPath, AgentConversationOptions options,
        IAgentToolApprovalEvaluator? evaluator, CancellationToken ct)
    {
        if (!Directory.Exists(options.WorkingDirectory))
            throw new DirectoryNotFoundException($"The working directory {options.WorkingDirectory} does not exist.");
        var sessionId = Guid.NewGuid().ToString();
        var args = new List<string>
        {
            "--input-format", "jsonl", "--output-format", "jsonl", "--session-id", sessionId, "--permission-mode", ModeArgument(options.Mode),
        };
        if (options.Model.Id != AgentModels.ClaudeCode.Default.Id) args.AddRange(["--model", options.Model.Id]);
        if (options.Effort is { } effort) args.AddRange(["--effort", effort.ToString().ToLowerInvariant()]);
        if (options.SystemPromptAppendix is { Length: > 0 } appendix) args.AddRange(["--append-system-prompt", appendix]);
        string? mcpConfig = null;
        if (options.HostTools is { } tools)
        {
            mcpConfig = Path.Combine(Path.GetTempPath(), "mythetech-agents", $"mcp-{sessionId}.json");
            Directory.CreateDirectory(Path.GetDirectoryName(mcpConfig)!);
            var config = new JsonObject
            {
                ["mcpServers"] = new JsonObject { [tools.Name] = new JsonObject { ["type"] = "http", ["url"] = tools.Endpoint.ToString() } },
            };
            await File.WriteAllTextAsync(mcpConfig, config.ToJsonString(), ct);
            args.AddRange(["--mcp-config", mcpConfig, "--allowedTools", "mcp__" + tools.Name]);
        }

        var conversation = new ClaudeCodeConversation(ClaudeCli.Start(cliPath, args, options.WorkingDirectory), options, sessionId, mcpConfig, evaluator);
        foreach (var prior in options.PriorEntries.Where(e => e.Role is AgentEntryRole.User or AgentEntryRole.Assistant && e.Text.Length > 0))
            await conversation.WriteAsync(new JsonObject { ["type"] = "history", ["role"] = prior.Role == AgentEntryRole.User ? "user" : "assistant", ["text"] = prior.Text }, ct);
        conversation.Status = AgentConversationStatus.Idle;
        conversation.Publish(new SessionIdChanged(sessionId));
        return conversation;
    }

    public ChannelReader<AgentConversationEvent> Events => _events.Reader;
    public IReadOnlyList<AgentEntry> Entries => _log.Entries;
    public PendingApproval? PendingApproval { get; private set; }
    public AgentConversationStatus Status { get; private set; } = AgentConversationStatus.Starting;

    public async Task SendAsync(string text, CancellationToken cancellationToken = default)
    {
        Add(new AgentEntry { Role = AgentEntryRole.User, Contents = [new TextContent(text)] });
        SetStatus(AgentConversationStatus.Working);
        await WriteAsync(new JsonObject { ["type"] = "user", ["text"] = text }, cancellationToken);
    }

    public async Task RespondToApprovalAsync(string requestId, ApprovalDecision decision, CancellationToken cancellationToken = default)
    {
        if (PendingApproval?.RequestId != requestId)
            throw new InvalidOperationException($"No approval is pending with id {requestId}.");
        // Resolved before the answer is written: the agent may ask its next approval at once, and that one stays pending.
        Resolve(requestId, decision);
        await WriteAsync(new JsonObject
        {
            ["type"] = "approval", ["id"] = requestId, ["allow"] = decision.Approved, ["message"] = decision.Message, ["answer"] = decision.Answer,
        }, cancellationToken);
    }

    public async Task SetPermissionModeAsync(AgentPermissionMode mode, CancellationToken cancellationToken = default)
    {
        await WriteAsync(new JsonObject { ["type"] = "mode", ["mode"] = ModeArgument(mode) }, cancellationToken);
        _mode = mode;
    }

    public Task SetModelAsync(AgentModel model, CancellationToken cancellationToken = default) =>
        WriteAsync(new JsonObject { ["type"] = "model", ["model"] = model.Id }, cancellationToken);

    public async Task InterruptAsync(CancellationToken cancellationToken = default)
    {
        await WriteAsync(new JsonObject { ["type"] = "interrupt" }, cancellationToken);
        if (PendingApproval is { } pending)
            Resolve(pending.RequestId, new ApprovalDecision(false, "Interrupted."));
    }

    public void AddNote(string text) => Add(new AgentEntry { Role = AgentEntryRole.System, Contents = [new TextContent(text)] });

    public ValueTask DisposeAsync()
    {
        lock (_events)
            _disposal ??= StopAsync();
        return new ValueTask(_disposal);
    }

    private async Task StopAsync()
    {
        _stopping = true;
        try
        {
            _process.StandardInput.Close();
            using var grace = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await _process.WaitForExitAsync(grace.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or InvalidOperationException)
        {
            try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        }
        await _reader;
        if (_mcpConfigFile is not null)
            File.Delete(_mcpConfigFile);
        _process.Dispose();
    }

    private async Task ReadLoopAsync()
    {
        try
        {
            while (await _process.StandardOutput.ReadLineAsync() is { } line)
            {
                JsonObject? message;
                try { message = JsonNode.Parse(line) as JsonObject; }
                catch (JsonException) { continue; }
                if (message is not null)
                    await HandleAsync(message);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
        }
        await _process.WaitForExitAsync();
        await Task.WhenAny(_stderr, Task.Delay(TimeSpan.FromSeconds(2)));
        var exitCode = _process.ExitCode;
        if (PendingApproval is { } pending)
            Resolve(pending.RequestId, new ApprovalDecision(false, "The agent ended."));
        if (!_stopping && exitCode != 0)
            SetStatus(AgentConversationStatus.Errored, $"Claude Code exited with code {exitCode}. {_stderrTail.Trim()}".Trim());
        Publish(new ConversationEnded(_stopping, exitCode));
        _events.Writer.TryComplete();
    }

    private async Task HandleAsync(JsonObject message)
    {
        string? Str(string name) => message[name]?.GetValueKind() == JsonValueKind.String ? message[name]!.GetValue<string>() : null;
        switch (Str("type"))
        {
            case "session" when Str("id") is { } id && id != _sessionId:
                Publish(new SessionIdChanged(id));
                break;
            case "text" when Str("text") is { Length: > 0 } text:
                Add(new AgentEntry { Role = AgentEntryRole.Assistant, Contents = [new TextContent(text)] });
                break;
            case "tool_use" when Str("id") is { } id:
                await ToolUseAsync(id, Str("name") ?? "tool", Str("kind"), Str("command") ?? "");
                break;
            case "question" when Str("id") is { } id:
                var question = new AgentEntry
                {
                    Role = AgentEntryRole.ToolCall, ToolCallId = id, ApprovalStatus = AgentApprovalStatus.Pending,
                    Contents = [new FunctionCallContent(id, "question"), new TextContent(Str("text") ?? "")],
                };
                Add(question);
                Ask(new PendingApproval(id, new FunctionCallContent(id, "question"), new AgentToolRequest(AgentToolKind.File, Str("text") ?? ""), IsQuestion: true));
                break;
            case "tool_result" when Str("id") is { } id && _log.FindToolCall(id) is { } call:
                var failed = message["is_error"]?.GetValueKind() == JsonValueKind.True;
                Replace(call with { Contents = [.. call.Contents, new FunctionResultContent(id, failed ? "Error: " + Str("output") : Str("output"))] });
                break;
            case "result":
                var cost = message["total_cost_usd"]?.GetValue<double>() ?? 0;
                var turns = message["turns"]?.GetValue<int>() ?? 0;
                Publish(new UsageChanged(new AgentUsage(cost, turns)));
                if (message["is_error"]?.GetValueKind() == JsonValueKind.True)
                    SetStatus(AgentConversationStatus.Errored, Str("error") ?? "The agent reported an error.");
                else
                    SetStatus(AgentConversationStatus.Idle);
                break;
        }
    }

    private async Task ToolUseAsync(string id, string name, string? kind, string command)
    {
        var toolKind = kind == "shell" ? AgentToolKind.Shell : AgentToolKind.File;
        // Host tools (mcp) were allowed on the command line; file and shell tools wait for an answer from here.
        AgentApprovalStatus? status = kind is "file" or "shell" ? Decide(toolKind, command) : AgentApprovalStatus.Approved;
        var call = new FunctionCallContent(id, name, new Dictionary<string, object?> { ["command"] = command });
        Add(new AgentEntry
        {
            Role = AgentEntryRole.ToolCall, ToolCallId = id, ApprovalStatus = status ?? AgentApprovalStatus.Pending,
            Contents = [call, new TextContent(command)],
        });
        if (kind is not ("file" or "shell"))
            return;
        if (status is null)
            Ask(new PendingApproval(id, call, new AgentToolRequest(toolKind, command)));
        else
            await WriteAsync(new JsonObject
            {
                ["type"] = "approval", ["id"] = id, ["allow"] = status == AgentApprovalStatus.Approved,
                ["message"] = status == AgentApprovalStatus.Approved ? null : "Plan mode: nothing may be changed.",
            }, CancellationToken.None);
    }

    /// <summary>Null means: ask the person.</summary>
    private AgentApprovalStatus? Decide(AgentToolKind kind, string command) => _mode switch
    {
        AgentPermissionMode.Auto => AgentApprovalStatus.Approved,
        AgentPermissionMode.Plan => AgentApprovalStatus.Denied,
        AgentPermissionMode.Ask when kind == AgentToolKind.File => null,
        AgentPermissionMode.Edit when kind == AgentToolKind.File => AgentApprovalStatus.Approved,
        _ => _evaluator?.Evaluate(new AgentToolRequest(kind, command), new AgentToolApprovalContext(_workingDirectory))
             == AgentToolApprovalDecision.Allow ? AgentApprovalStatus.Approved : null,
    };

    private void Ask(PendingApproval approval)
    {
        PendingApproval = approval;
        Publish(new ApprovalRequested(approval));
    }

    private void Resolve(string requestId, ApprovalDecision decision)
    {
        PendingApproval = null;
        if (_log.FindToolCall(requestId) is { } entry)
            Replace(entry with { ApprovalStatus = decision.Approved ? AgentApprovalStatus.Approved : AgentApprovalStatus.Denied });
        Publish(new ApprovalResolved(requestId, decision));
    }

    private void Add(AgentEntry entry)
    {
        _log.Add(entry);
        Publish(new EntryAdded(entry));
    }

    private void Replace(AgentEntry entry)
    {
        if (_log.Replace(entry))
            Publish(new EntryReplaced(entry));
    }

    private void SetStatus(AgentConversationStatus status, string? error = null)
    {
        Status = status;
        Publish(new StatusChanged(status, error));
    }

    private void Publish(AgentConversationEvent evt) => _events.Writer.TryWrite(evt);

    private async Task WriteAsync(JsonObject message, CancellationToken ct)
    {
        await _writeLock.WaitAsync(ct);
        try
        {
            if (_process.HasExited)
                throw new IOException("The Claude Code process has ended.");
            await _process.StandardInput.WriteLineAsync(message.ToJsonString().AsMemory(), ct);
            await _process.StandardInput.FlushAsync(ct);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private static string ModeArgument(AgentPermissionMode mode) => mode.ToString().ToLowerInvariant();
}

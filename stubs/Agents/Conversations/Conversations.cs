// Stand-in for outside code (Mythetech.Agents conversations): the conversation contract, its entries, events and approvals.
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
using Microsoft.Extensions.AI;
using Mythetech.Agents.Approvals;
using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Mythetech.Agents.Conversations;

public interface IAgentConversationFactory
{
    /// <summary>Starts the agent for the options' model; the conversation is idle until the first <see cref="IAgentConversation.SendAsync"/>.</summary>
    Task<IAgentConversation> StartAsync(AgentConversationOptions options, CancellationToken cancellationToken = default);
}

/// <summary>
/// A running agent. <see cref="Events"/> completes after <see cref="ConversationEnded"/>, which comes once: when the
/// agent's process ends by itself (Stopped false) or after <see cref="IAsyncDisposable.DisposeAsync"/> (Stopped true).
/// </summary>
public interface IAgentConversation : IAsyncDisposable
{
    ChannelReader<AgentConversationEvent> Events { get; }
    IReadOnlyList<AgentEntry> Entries { get; }
    PendingApproval? PendingApproval { get; }
    AgentConversationStatus Status { get; }
    Task SendAsync(string text, CancellationToken cancellationToken = default);
    Task RespondToApprovalAsync(string requestId, ApprovalDecision decision, CancellationToken cancellationToken = default);
    Task SetPermissionModeAsync(AgentPermissionMode mode, CancellationToken cancellationToken = default);
    Task SetModelAsync(AgentModel model, CancellationToken cancellationToken = default);
    Task InterruptAsync(CancellationToken cancellationToken = default);
    /// <summary>Adds a system note to the entries (raises <see cref="EntryAdded"/>); the agent does not see it.</summary>
    void AddNote(string text);
}

public sealed record AgentConversationOptions(AgentModel Model, string WorkingDirectory, AgentPermissionMode Mode, AgentEffort? Effort)
{
    /// <summary>Entries shown before the conversation's own; the agent is given their text as earlier context.</summary>
    public IReadOnlyList<AgentEntry> PriorEntries { get; init; } = [];
    public string? SystemPromptAppendix { get; init; }
    public AgentHostTools? HostTools { get; init; }
}

/// <summary>The host's own MCP tools, served at <paramref name="Endpoint"/> under the server name <paramref name="Name"/>.</summary>
public sealed record AgentHostTools(string Name, Uri Endpoint, McpToolRegistry Registry, McpToolInvoker Invoker);

/// <summary>Thrown when an agent's earlier conversation cannot be carried on.</summary>
public sealed class AgentResumeException(AgentModelProvider provider, string message) : Exception(message)
{
    public AgentModelProvider Provider { get; } = provider;
}

public enum AgentConversationStatus { Starting, Working, Running, Idle, Finished, Failed, Errored }

/// <summary>Ask: edits and unlisted commands wait for the person. Edit: edits run, unlisted commands wait. Plan: nothing changes. Auto: everything runs.</summary>
public enum AgentPermissionMode { Ask, Edit, Plan, Auto }

public static class AgentPermissionModeExtensions
{
    private static readonly (AgentPermissionMode Mode, string Name)[] Names =
        [(AgentPermissionMode.Ask, "Ask for edits"), (AgentPermissionMode.Edit, "Edit automatically"), (AgentPermissionMode.Plan, "Plan"), (AgentPermissionMode.Auto, "Auto")];

    public static string ToDisplayName(this AgentPermissionMode mode) => Names.First(n => n.Mode == mode).Name;

    /// <summary>Unknown names read as <see cref="AgentPermissionMode.Edit"/>.</summary>
    public static AgentPermissionMode FromDisplayName(string? name) =>
        Names.FirstOrDefault(n => string.Equals(n.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase)) is { Name: not null } found
            ? found.Mode
            : AgentPermissionMode.Edit;
}

public enum AgentEntryRole { System, User, Assistant, ToolCall }

public enum AgentApprovalStatus { Pending, Approved, Denied }

/// <summary>One transcript entry. A tool call holds a <see cref="FunctionCallContent"/> (and its result once run) and a text line saying what it does.</summary>
public sealed record AgentEntry
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public AgentEntryRole Role { get; init; }
    public IList<AIContent> Contents { get; init; } = [];
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.UtcNow;
    public string? ToolCallId { get; init; }
    public AgentApprovalStatus? ApprovalStatus { get; init; }

    /// <summary>The entry's text contents joined.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Text => string.Join("\n", Contents.OfType<TextContent>().Select(c => c.Text));
}

public static class AgentEntryJson
{
    private static readonly JsonSerializerOptions Options = new(AIJsonUtilities.DefaultOptions)
    {
        TypeInfoResolver = JsonTypeInfoResolver.Combine(AIJsonUtilities.DefaultOptions.TypeInfoResolver, new DefaultJsonTypeInfoResolver()),
    };

    public static string Serialize(AgentEntry entry) => JsonSerializer.Serialize(entry, Options);

    public static AgentEntry Deserialize(string json) =>
        JsonSerializer.Deserialize<AgentEntry>(json, Options) ?? throw new JsonException("The entry is empty.");
}

/// <summary>A tool call or question waiting for the person's answer.</summary>
public sealed record PendingApproval(string RequestId, FunctionCallContent ToolCall, AgentToolRequest Tool, bool IsQuestion = false);

/// <param name="Message">Why it was denied; passed to the agent.</param>
/// <param name="Answer">The person's answer to a question.</param>
public sealed record ApprovalDecision(bool Approved, string? Message = null, string? Answer = null)
{
    public bool Allow => Approved;
}

public abstract record AgentConversationEvent;
public sealed record EntryAdded(AgentEntry Entry) : AgentConversationEvent;
public sealed record EntryReplaced(AgentEntry Entry) : AgentConversationEvent;
public sealed record SessionIdChanged(string SessionId) : AgentConversationEvent;
public sealed record StatusChanged(AgentConversationStatus Status, string? Error = null) : AgentConversationEvent;
public sealed record ApprovalRequested(PendingApproval Approval) : AgentConversationEvent;
public sealed record ApprovalResolved(string RequestId, ApprovalDecision Decision) : AgentConversationEvent;
/// <summary>Totals for this conversation so far.</summary>
public sealed record AgentUsage(double CostUsd, int Turns);
public sealed record UsageChanged(AgentUsage Usage) : AgentConversationEvent;
public sealed record ConversationEnded(bool Stopped, int? ExitCode) : AgentConversationEvent;

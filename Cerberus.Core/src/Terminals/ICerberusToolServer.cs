using Mythetech.Agents.Conversations;

namespace Cerberus.Core.Terminals;

/// <summary>
/// The same dispatch the inbox offers a running agent — files polled on a timer and
/// written back — restated without the disk, so an agent can be handed it as an MCP server.
///
/// A CLI is the wrong carrier for it: Claude Code does not reliably run the shell it is
/// handed during planning. Over MCP there is no turn and no shell between the agent and
/// the call, which is the whole difference.
///
/// One loopback listener per process, shared across tasks. A listener per task port-forwards
/// poorly, and a task chooses whether it plans at all after the app is already running.
/// </summary>
public interface ICerberusToolServer
{
    /// <summary>Starts the listener once; later calls return the same address.</summary>
    Task<Uri> EnsureRunningAsync(CancellationToken ct = default);

    /// <summary>The tools this server offers, without their handlers — the piece a host
    /// needs in <see cref="Mythetech.Agents.Conversations.AgentTurnRequest.HostTools"/>.</summary>
    Task<AgentHostTools> GetHostToolsAsync(CancellationToken ct = default);
}

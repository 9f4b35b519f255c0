using System;

namespace Cerberus.Components.Agents;

/// <summary>
/// Agent cards own their route so a future orchestration dashboard can expand an
/// agent without leaving its context.
/// </summary>
public static class AgentRoutes
{
    public static string For(Guid sessionId, Guid agentId) =>
        $"/sessions/{sessionId}/agents/{agentId}";

    /// <summary>
    /// Agents inside a run route to the run view for the session, and the agent id is then not
    /// used.
    /// </summary>
    public static string For(Guid sessionId, Guid agentId, bool inRun) =>
        inRun ? Runs.RunRoutes.For(sessionId) : For(sessionId, agentId);

    public static string ForSession(Guid sessionId) =>
        $"/sessions/{sessionId}";
}

/*
 * Chooses how an activated attention notification is handled by comparing the current route with
 * the agents list and with the notified agent's route, ignoring case.
 */
using System;

namespace Cerberus.Components.Agents;

public static class AttentionActivationRouter
{
    private const string AgentsRoute = "/agents";

    public static AttentionActivation Decide(string currentRoute, string? notifiedAgentRoute)
    {
        var current = Normalize(currentRoute);
        if (current.Equals(Normalize(AgentsRoute), StringComparison.OrdinalIgnoreCase))
            return AttentionActivation.HighlightOnly;

        if (notifiedAgentRoute is null)
            return AttentionActivation.NavigateToAgents;

        var target = Normalize(notifiedAgentRoute);
        return current.Equals(target, StringComparison.OrdinalIgnoreCase)
            ? AttentionActivation.AlreadyViewing
            : AttentionActivation.NavigateToAgent;
    }

    /// <summary>
    /// Trimming trailing slashes makes "/agents/" match "/agents"; a route of only slashes becomes
    /// empty.
    /// </summary>
    private static string Normalize(string route) => route.TrimEnd('/');
}

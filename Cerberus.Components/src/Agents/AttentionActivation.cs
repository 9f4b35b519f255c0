/*
 * Names four outcomes, from already viewing an agent to navigating away.
 */
namespace Cerberus.Components.Agents;

public enum AttentionActivation
{
    AlreadyViewing,
    HighlightOnly,
    NavigateToAgent,
    NavigateToAgents
}

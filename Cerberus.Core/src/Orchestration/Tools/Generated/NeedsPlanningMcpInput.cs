using System;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Orchestration.Tools.Generated;

/// <summary>
/// Input schema for needs_planning; every field is required, so the agent must send all three.
/// </summary>
public sealed class NeedsPlanningMcpInput
{
    /// <summary>The task id from the first message of this conversation.</summary>
    [McpToolInput(Description = "The task id from the first message of this conversation.", Required = true)]
    public Guid TaskId { get; set; }

    /// <summary>One line on why it needs planning, for the person's list.</summary>
    [McpToolInput(Description = "One line on why it needs planning, for the person's list.", Required = true)]
    public string Reason { get; set; } = string.Empty;

    /// <summary>What you found that the person needs in order to plan it: the repos, files and scope involved.</summary>
    [McpToolInput(Description = "What you found that the person needs in order to plan it: the repos, files and scope involved.", Required = true)]
    public string Findings { get; set; } = string.Empty;
}

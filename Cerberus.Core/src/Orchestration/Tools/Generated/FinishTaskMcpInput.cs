using System;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Orchestration.Tools.Generated;

/// <summary>
/// Input schema for finish_task; both fields are required, so the agent must send them.
/// </summary>
public sealed class FinishTaskMcpInput
{
    /// <summary>The task id from the first message of this conversation.</summary>
    [McpToolInput(Description = "The task id from the first message of this conversation.", Required = true)]
    public Guid TaskId { get; set; }

    /// <summary>A short summary of what was done, for the tasks that build on this one.</summary>
    [McpToolInput(Description = "A short summary of what was done, for the tasks that build on this one.", Required = true)]
    public string Summary { get; set; } = string.Empty;
}

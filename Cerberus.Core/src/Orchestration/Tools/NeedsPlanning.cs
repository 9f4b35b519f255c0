/*
 * Request record for needs_planning; its attribute names the tool and the ToolResult type answers
 * carry.
 */
using System;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Orchestration.Tools;

[ToolRequest(Name = "needs_planning",
    ResponseType = typeof(ToolResult<NeedsPlanningReceipt>))]
public sealed record NeedsPlanning(Guid TaskId, string Reason, string Findings);

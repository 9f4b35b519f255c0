using System;
using Mythetech.Framework.Infrastructure.Mcp;

namespace Cerberus.Core.Orchestration.Tools;

/// <summary>
/// One task's agent saying it has finished, with what it did.
///
/// The agent reporting is what carries a branch through to landing without anyone clicking it, and it is a call rather than a line of output because a line of output is something the orchestrator has to be running to see: close Cerberus during a run and its pipes are gone, the answers are lost, and every finished task times out. A call is asked for and answered immediately, so it runs regardless of whether Cerberus is running at that instant, which is what makes this usable against an unattended overnight plan. If there is no server to call, the tool is not registered on the agent and the agent parks its work for someone to check, rather than calling a server that is not there nobody knows to start.
/// </summary>
[ToolRequest(Name = "finish_task", ResponseType = typeof(ToolResult<FinishTaskReceipt>))]
public sealed record FinishTask(Guid TaskId, string Summary);

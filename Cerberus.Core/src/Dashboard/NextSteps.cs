/*
 * Builds the dashboard's suggested next steps from one DashboardInput snapshot. For indexes tasks
 * and sessions by id, then calls the helpers in a fixed priority order: approvals, questions,
 * agent errors, blocked tasks, completed sessions, ready tasks, finalized plans without tasks,
 * then drafts. Each helper returns null or a single step, so the result holds at most eight
 * entries. Several matches collapse into one step with a count and a comma-joined list of names,
 * while a single match gets a named title and links to its session, agent or plan.
 */
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using TaskStatus = Cerberus.Core.Tasks.TaskStatus;
namespace Cerberus.Core.Dashboard;
public static class NextSteps
{
public static IReadOnlyList<NextStep> For(DashboardInput input)
{
// ToDictionary throws on duplicate keys, so task ids and session ids in the input must be unique.
var tasksById = input.Tasks.ToDictionary(task => task.Id);
var sessionsById = input.Sessions.ToDictionary(session => session.Id);
NextStep?[] candidates =
[
ForAgents(input, tasksById, sessionsById, AttentionType.WaitingForConfirmation, NextStepKind.Approval,
name => name + " is waiting to run a command",
count => count + " agents are waiting for approval"),
ForAgents(input, tasksById, sessionsById, AttentionType.NeedsClarification, NextStepKind.Question,
name => name + " has a question",
count => count + " agents have questions"),
ForAgents(input, tasksById, sessionsById, AttentionType.Error, NextStepKind.AgentError,
name => name + " stopped with an error",
count => count + " agents stopped with an error",
stillMatters: agent => StillHoldsItsTask(agent, tasksById)),
ForBlockedTasks(input),
ForCompletedSessions(input, tasksById),
ForReadyTasks(input),
ForPlans(input.Plans.Where(plan => plan.Status == PlanStatus.Finalized
&& !input.Tasks.Any(task => task.SourcePlanId == plan.Id)),
NextStepKind.PlanWithoutTasks, "has no tasks yet", "Generate tasks from the plan",
count => count + " plans have no tasks yet"),
ForPlans(input.Plans.Where(plan => plan.Status is PlanStatus.Draft or PlanStatus.Planning),
NextStepKind.DraftPlan, "is still a draft", "Tasks are generated once the plan is final",
count => count + " plans are still drafts"),
];
// OfType drops the null candidates and keeps the priority order above.
return candidates.OfType<NextStep>().ToList();
}
static NextStep? ForAgents(DashboardInput input,
IReadOnlyDictionary<Guid, CerberusTask> tasksById,
IReadOnlyDictionary<Guid, Session> sessionsById,
AttentionType attention, NextStepKind kind,
Func<string, string> one, Func<int, string> several,
Func<AgentSession, bool>? stillMatters = null)
{
// Oldest attention comes first, so the detail list starts with the agent that has waited longest.
var matching = input.Agents
.Where(agent => agent.NeedsAttention && agent.AttentionType == attention
&& (stillMatters is null || stillMatters(agent)))
.OrderBy(agent => agent.AttentionSince)
.ToList();
// One match names its session and links its session and agent. Two or more give only a count and
// joined titles, e.g. three waiting agents yield "3 agents are waiting for approval".
return matching.Count switch
{
0 => null,
1 => new NextStep(kind, 1, one(TitleFor(matching[0], tasksById)),
sessionsById.GetValueOrDefault(matching[0].SessionId)?.Name ?? string.Empty,
matching[0].SessionId, matching[0].Id,
InRun: sessionsById.GetValueOrDefault(matching[0].SessionId)?.Kind == SessionKind.Run),
_ => new NextStep(kind, matching.Count, several(matching.Count),
Listed(matching.Select(agent => TitleFor(agent, tasksById)))),
};
}
/// <summary>
/// An erroring agent counts only while its assigned task still names it as the assignee, so a
/// missing or reassigned task hides the error. Agents with no assigned task always count.
/// </summary>
static bool StillHoldsItsTask(AgentSession agent, IReadOnlyDictionary<Guid, CerberusTask> tasksById)
{
if (agent.AssignedTaskId is Guid taskId)
{
return tasksById.TryGetValue(taskId, out var task) && task.AssignedAgentId == agent.Id;
}
return true;
}
static NextStep? ForBlockedTasks(DashboardInput input)
{
var blocked = input.Tasks.Where(task => task.Status == TaskStatus.Blocked).ToList();
if (blocked.Count == 0) return null;
if (blocked.Count > 1)
{
return new NextStep(NextStepKind.BlockedTask, blocked.Count, blocked.Count + " blocked tasks",
Listed(blocked.Select(task => task.Title)));
}
var only = blocked[0];
// The agent link is set only when the task's assignee is present and live.
var agent = input.Agents.FirstOrDefault(agent => agent.Id == only.AssignedAgentId && agent.State.IsLive());
// InRun is true only when the task's session appears in the input with Run kind.
var inRun = input.Sessions.Any(session => session.Id == only.SessionId && session.Kind == SessionKind.Run);
return new NextStep(NextStepKind.BlockedTask, 1, only.Title + " is blocked",
only.BlockedReason ?? string.Empty, only.SessionId, agent?.Id, InRun: inRun);
}
static NextStep? ForCompletedSessions(DashboardInput input,
IReadOnlyDictionary<Guid, CerberusTask> tasksById)
{
var completed = SessionKinds.OnlySessions(input.Sessions)
.Where(session => session.Status == SessionStatus.Completed).ToList();
if (completed.Count == 0) return null;
if (completed.Count > 1)
{
return new NextStep(NextStepKind.ReadyToLand, completed.Count,
completed.Count + " sessions are ready to land",
Listed(completed.Select(session => session.Name)));
}
var session = completed[0];
var tasks = PulseMetrics.TasksOf(session, tasksById);
// The detail is the task count, with singular wording only for exactly one, e.g. "1 task" or "4
// tasks".
var summary = tasks.Count == 1 ? "1 task" : tasks.Count + " tasks";
return new NextStep(NextStepKind.ReadyToLand, 1, session.Name + " is ready to land", summary, session.Id);
}
static NextStep? ForReadyTasks(DashboardInput input)
{
// Pending tasks outside any session that pass the readiness check against all tasks are only
// counted, never listed.
var ready = input.Tasks.Count(task => task.Status == TaskStatus.Pending && task.SessionId is null
&& TaskReadiness.IsReady(task, input.Tasks));
return ready switch
{
0 => null,
1 => new NextStep(NextStepKind.ReadyTasks, 1, "1 pending task is ready", "Not in a session yet"),
_ => new NextStep(NextStepKind.ReadyTasks, ready, ready + " pending tasks are ready",
"Not in a session yet"),
};
}
static NextStep? ForPlans(IEnumerable<CerberusPlan> matching, NextStepKind kind, string one, string detail,
Func<int, string> several)
{
var plans = matching.ToList();
return plans.Count switch
{
0 => null,
1 => new NextStep(kind, 1, plans[0].Title + " " + one, detail, PlanId: plans[0].Id),
_ => new NextStep(kind, plans.Count, several(plans.Count), Listed(plans.Select(plan => plan.Title))),
};
}
/// <summary>
/// Uses the assigned task's title, or the agent's name when there is no assigned task or it is
/// missing from the lookup.
/// </summary>
static string TitleFor(AgentSession agent, IReadOnlyDictionary<Guid, CerberusTask> tasksById)
=> agent.AssignedTaskId is Guid taskId && tasksById.TryGetValue(taskId, out var task) ? task.Title : agent.Name;
static string Listed(IEnumerable<string> names) => string.Join(", ", names);
}

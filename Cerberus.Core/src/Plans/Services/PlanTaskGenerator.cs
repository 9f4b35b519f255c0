/*
 * Turns a plan's Markdown body into agent tasks. It parses each "### Task N:" block, resolves each
 * block to a workspace project and checks every dependency before any task is created. It then
 * creates the tasks in body order, wires their dependencies by task number, links them to the plan
 * and gathers them into a session. Failures in the session step are logged rather than thrown, so
 * the created tasks are still returned with a null session.
 */
using System.Text.RegularExpressions;
using Cerberus.Core.Plans.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Workspaces;
using Microsoft.Extensions.Logging;

namespace Cerberus.Core.Plans.Services;

/// <summary>
/// Implements plan-to-task generation: parses the plan body's task breakdowns and creates
/// the corresponding <see cref="CerberusTask"/> records, then groups them into a session.
/// </summary>
internal sealed partial class PlanTaskGenerator : IPlanTaskGenerator
{
    /// <summary>
    /// Only GenerateTasksFromPlanAsync and the session helpers use these services; parsing and
    /// validation are static and touch none of them.
    /// </summary>
    private readonly ITaskService _taskService;
    private readonly IPlanService _planService;
    private readonly IWorkspaceService _workspaceService;
    private readonly ISessionManager _sessions;
    private readonly ILogger<PlanTaskGenerator> _logger;

    public PlanTaskGenerator(
        ITaskService taskService,
        IPlanService planService,
        IWorkspaceService workspaceService,
        ISessionManager sessions,
        ILogger<PlanTaskGenerator> logger)
    {
        _taskService = taskService;
        _planService = planService;
        _workspaceService = workspaceService;
        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>
    /// Lets a caller learn beforehand whether a default project is needed, since
    /// GenerateTasksFromPlanAsync throws for a repo-less block when defaultProjectId is null.
    /// </summary>
    public bool HasTasksWithoutRepo(CerberusPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);
        return ParseTaskBlocks(plan.Body).Any(block => block.Repo == null);
    }

    public async Task<PlanGeneration> GenerateTasksFromPlanAsync(
        CerberusPlan plan,
        Guid? defaultProjectId,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var taskBlocks = ParseTaskBlocks(plan.Body);
        // With no current workspace the list is empty, so any block with a Repo line fails to
        // resolve and only repo-less blocks can use the default.
        var repos = _workspaceService.CurrentWorkspace?.Projects ?? [];
        // ToList resolves every block eagerly, so an unknown repo throws here, before any task
        // exists.
        var targets = taskBlocks.Select(block => ResolveRepo(block, repos, defaultProjectId)).ToList();

        // Check the whole plan before creating anything, so a bad reference neither fails
        // mid-plan nor leaves tasks behind that the caller is told were never created.
        ValidateDependencies(taskBlocks, targets);

        var createdTasks = new List<CerberusTask>();

        // Tasks are created one at a time in body order, and cancellation is checked before each
        // one.
        foreach (var (block, projectId) in taskBlocks.Zip(targets))
        {
            ct.ThrowIfCancellationRequested();

            var request = new CreateTaskRequest(
                Title: block.Title,
                Body: block.Description,
                TargetProjectId: projectId,
                Priority: block.Priority,
                Tags: block.Tags,
                SourcePlanId: plan.Id,
                SourcePlanTitle: plan.Title
            );

            var task = await _taskService.CreateTaskAsync(request, ct);
            createdTasks.Add(task);
        }

        // Resolve dependencies by task number so Task 2 can depend on Task 1
        var idByNumber = new Dictionary<string, Guid>();
        foreach (var (block, task) in taskBlocks.Zip(createdTasks))
        {
            // TryAdd keeps the first block for a repeated number, the same rule
            // ValidateDependencies uses, so both map "1" to the same task.
            idByNumber.TryAdd(block.Number, task.Id);
        }

        // Set dependencies after all tasks are created
        foreach (var (block, task) in taskBlocks.Zip(createdTasks).Where(pair => pair.First.DependsOn.Count > 0))
        {
            // The indexer cannot miss, because ValidateDependencies already confirmed that every
            // referenced number exists.
            await _taskService.SetDependenciesAsync(
                task.Id,
                block.DependsOn.Select(number => idByNumber[number]).ToList(),
                ct);
        }

        if (createdTasks.Count > 0)
        {
            await _planService.LinkTasksToPlanAsync(plan.Id, createdTasks.Select(t => t.Id), ct);
        }

        // The session is null when no blocks matched or when the session step failed.
        return new PlanGeneration(createdTasks, await CreateSessionAsync(plan, createdTasks, ct));
    }

    /// <summary>
    /// Groups the generated tasks into a session for the caller to work through.
    /// </summary>
    /// <remarks>
    /// A failure here does not undo anything: the tasks were already created and linked to
    /// the plan, so they stay in the backlog where the session can gather them again later.
    /// An empty session is thrown away, since nothing can belong to it yet.
    /// </remarks>
    private async Task<Session?> CreateSessionAsync(
        CerberusPlan plan,
        IReadOnlyList<CerberusTask> tasks,
        CancellationToken ct)
    {
        if (tasks.Count == 0)
        {
            return null;
        }

        Session? session = null;
        try
        {
            session = await _sessions.CreateSessionAsync(plan.Title, ct);
            // The session is assigned before this call, so if adding the tasks fails, the catch
            // can still find and remove the session.
            await _sessions.AddTasksToSessionAsync(session.Id, tasks.Select(task => task.Id), ct);

            return session;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The tasks are kept deliberately: they stay put, and the
            // caller gets no session rather than a half-working one.
            _logger.LogWarning(ex, "The tasks of plan {PlanId} were generated, but could not be put in a session", plan.Id);

            // The session is non-null here only when the session was created but adding the tasks
            // to it failed.
            if (session is not null)
            {
                await DeleteEmptySessionAsync(session, plan, ct);
            }

            return null;
        }
    }

    /// <summary>
    /// Cleanup is best-effort: a non-cancellation failure is logged and swallowed so that the
    /// original warning path still returns null.
    /// </summary>
    private async Task DeleteEmptySessionAsync(Session session, CerberusPlan plan, CancellationToken ct)
    {
        try
        {
            await _sessions.DeleteSessionAsync(session.Id, false, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(
                ex,
                "The empty session {SessionId} made for plan {PlanId} could not be removed",
                session.Id,
                plan.Id);
        }
    }

    /// <summary>
    /// Blocks that do not match the full Priority, Tags, optional Repo, optional Depends on and
    /// Description layout are skipped silently.
    /// </summary>
    private static List<TaskBlock> ParseTaskBlocks(string body)
    {
        var blocks = new List<TaskBlock>();
        var matches = TaskBlockRegex().Matches(body);

        foreach (Match match in matches)
        {
            var number = match.Groups["number"].Value;
            var title = match.Groups["title"].Value.Trim();
            var repo = match.Groups["repo"].Success ? match.Groups["repo"].Value.Trim() : null;
            // Only digit runs are kept, so "Task 1, task 3 and Task 1" yields ["1", "3"] after
            // Distinct.
            var depends = match.Groups["depends"].Success
                ? TaskNumberRegex().Matches(match.Groups["depends"].Value).Select(m => m.Value).Distinct().ToList()
                : [];
            // Lowercasing lets "HIGH" or "High" map to TaskPriority.High in ParsePriority.
            var priorityStr = match.Groups["priority"].Value.Trim().ToLowerInvariant();
            var tagsStr = match.Groups["tags"].Value.Trim();
            var description = match.Groups["description"].Value.Trim();

            var priority = ParsePriority(priorityStr);
            var tags = ParseTags(tagsStr);

            // A Repo line with nothing after the label gives an empty string, which is stored as
            // null and treated like a block with no Repo line.
            blocks.Add(new TaskBlock(
                Number: number,
                Title: title,
                Priority: priority,
                Tags: tags,
                Repo: string.IsNullOrEmpty(repo) ? null : repo,
                DependsOn: depends,
                Description: description
            ));
        }

        return blocks;
    }

    private static Guid ResolveRepo(TaskBlock block, IReadOnlyList<WorkspaceProject> repos, Guid? defaultProjectId)
    {
        if (block.Repo is null)
        {
            return defaultProjectId
                ?? throw new InvalidOperationException(
                    $"Task {block.Number} has no Repo line, and no repo was chosen for tasks without one.");
        }

        // Name matches win over folder matches across all projects, so "api" picks a project named
        // "API" even if an earlier project has folder "api".
        var repo = repos.FirstOrDefault(r => string.Equals(r.Name, block.Repo, StringComparison.OrdinalIgnoreCase))
            ?? repos.FirstOrDefault(r => string.Equals(r.FolderName, block.Repo, StringComparison.OrdinalIgnoreCase));

        return repo?.Id
            ?? throw new InvalidOperationException(
                $"Task {block.Number} names the repo '{block.Repo}', which is not in this workspace.");
    }

    // A "### Task N:" block becomes an agent task, and a task's dependencies name other
    // tasks in the same plan. A number that points nowhere would otherwise only surface
    // once the whole plan was already on the board, far from the line that was wrong.

    private static void ValidateDependencies(
        IReadOnlyList<TaskBlock> blocks,
        IReadOnlyList<Guid> targets)
    {
        // For a repeated number, only the first block's index is kept, so dependencies on that
        // number point at the first block.
        var indexByNumber = new Dictionary<string, int>();
        for (var i = 0; i < blocks.Count; i++)
        {
            indexByNumber.TryAdd(blocks[i].Number, i);
        }

        for (var i = 0; i < blocks.Count; i++)
        {
            foreach (var number in blocks[i].DependsOn)
            {
                // Numbers are compared as strings, so "01" and "1" are different tasks, and a
                // reference to "01" is unknown unless a block is numbered exactly "01".
                if (number == blocks[i].Number)
                {
                    throw new InvalidOperationException($"Task {blocks[i].Number} depends on itself.");
                }

                if (!indexByNumber.TryGetValue(number, out var target))
                {
                    throw new InvalidOperationException(
                        $"Task {blocks[i].Number} depends on Task {number}, which is not in this plan.");
                }

                // Comparing resolved project ids, not Repo text, means a block naming the repo by
                // folder and one naming it by name still count as the same repo.
                if (targets[target] != targets[i])
                {
                    throw new InvalidOperationException(
                        $"Task {blocks[i].Number} and Task {number} are in different repos, and a task can only depend on tasks in its own repo.");
                }
            }
        }

        var state = new int[blocks.Count]; // 0 unvisited, 1 on the current path, 2 done

        for (var i = 0; i < blocks.Count; i++)
        {
            if (Cycles(i))
            {
                throw new InvalidOperationException($"Task {blocks[i].Number} is part of a dependency loop.");
            }
        }

        // Depth-first search: reaching a node still marked 1 means the path has looped back on
        // itself. The throw that follows abandons the state array, so nodes left at 1 never
        // matter.
        bool Cycles(int index)
        {
            if (state[index] == 1)
            {
                return true;
            }

            if (state[index] == 2)
            {
                return false;
            }

            state[index] = 1;

            // The lookup is safe because the loop above already rejected unknown numbers, and Any
            // stops at the first cycle found.
            if (blocks[index].DependsOn.Any(number => Cycles(indexByNumber[number])))
            {
                return true;
            }

            state[index] = 2;
            return false;
        }
    }

    /// <summary>
    /// Any word other than the four listed falls back to Normal. The regex requires at least one
    /// word character, so the input is never empty.
    /// </summary>
    private static TaskPriority ParsePriority(string priority) => priority switch
    {
        "low" => TaskPriority.Low,
        "normal" => TaskPriority.Normal,
        "high" => TaskPriority.High,
        "critical" => TaskPriority.Critical,
        _ => TaskPriority.Normal
    };

    /// <summary>
    /// Empty and whitespace-only entries are dropped, so "ui, ,api " becomes ["ui", "api"].
    /// </summary>
    private static List<string> ParseTags(string tagsStr)
    {
        if (string.IsNullOrWhiteSpace(tagsStr))
        {
            return [];
        }

        return tagsStr.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// The title ends at the first newline. The Repo and Depends on lines are optional but must
    /// appear in that order, between Tags and Description. The description runs up to the next "###
    /// Task" heading or the end of the body.
    /// </summary>
    [GeneratedRegex(
        @"###\s*Task\s*(?<number>\d+):\s*(?<title>.+?)\n\s*\*\*Priority:\*\*[ \t]*(?<priority>\w+)[ \t]*\n\s*\*\*Tags:\*\*[ \t]*(?<tags>[^\n]*?)[ \t]*\n\s*(?:\*\*Repo:\*\*[ \t]*(?<repo>[^\n]*?)[ \t]*\n\s*)?(?:\*\*Depends on:\*\*[ \t]*(?<depends>[^\n]*?)[ \t]*\n\s*)?\*\*Description:\*\*[ \t]*\n(?<description>[\s\S]+?)(?=###\s*Task|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled)]
    private static partial Regex TaskBlockRegex();

    /// <summary>
    /// Used only to pull task numbers out of a Depends on line, ignoring any surrounding words or
    /// separators.
    /// </summary>
    [GeneratedRegex(@"\d+")]
    private static partial Regex TaskNumberRegex();

    /// <summary>
    /// Holds one parsed block. Number is kept as matched text, and it is the key used for
    /// dependencies and in error messages.
    /// </summary>
    private sealed record TaskBlock(
        string Number,
        string Title,
        TaskPriority Priority,
        List<string> Tags,
        string? Repo,
        IReadOnlyList<string> DependsOn,
        string Description);
}

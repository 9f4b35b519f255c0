using Cerberus.Core.ModelRoles;
using Microsoft.Extensions.Logging;
using Mythetech.Agents.Models;
using Mythetech.Agents.OneShot;

namespace Cerberus.Core.Orchestration.Services;

/// <summary>
/// The independent check on a finished task, for work that is merged unattended. A model other than the
/// one that wrote the code reads the task and the diff and says whether it is correct; the merge waits on
/// the answer. It never blocks on its own failure: an error or every model failing comes back as
/// <see cref="ReviewVerdict.NotReviewed"/>, and the merge goes ahead and says so.
/// </summary>
internal sealed class TaskReviewer(
    IModelRoles roles,
    ISessionBranches branches,
    ILogger<TaskReviewer> logger) : ITaskReviewer
{
    /// <summary>
    /// The system prompt holds the rules a reviewer answers by; the guardrail below enforces only
    /// the one about naming an issue, so the other rules are asked for, not checked.
    /// </summary>
    private const string SystemPrompt =
        """
        You review one finished coding task before it is merged into a shared branch. Other checks already
        passed: it builds and its tests run. Approve unless you find a concrete problem the author must fix:
        the task's requirements are not met, a bug, tests the task asks for are missing or broken, or changes
        unrelated to the task. Style preferences and optional improvements are not reasons to block. You can
        read any file in the working directory. Answer with approved, a one or two sentence summary, and the
        issues (empty when approved), each specific enough for the author to act on without asking.
        """;

    /// <summary>
    /// The timeout is per attempt passed in the one-shot request; every model in the review chain
    /// gets the same ten minutes.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// The attempt is rejected when it is dubious: a review that does not approve has to name a
    /// problem, otherwise the question is not actually answered.
    /// </summary>
    private static readonly IReadOnlyList<IGuardrail<TaskVerdict>> Guardrails =
        new[]
        {
            Guardrail.Require<TaskVerdict>(
                verdict => verdict.Approved || verdict.Issues.Any(issue => !string.IsNullOrWhiteSpace(issue)),
                "A review that does not approve must list at least one issue the author can act on.")
        };

    /// <summary>
    /// The largest diff put into the prompt. A very large diff costs more than it tells the reviewer, who
    /// can read the files when they need to. The ceiling is smaller on Windows.
    /// </summary>
    public static int MaxDiffBytes => OperatingSystem.IsWindows() ? 20_000 : 40_000;

    /// <inheritdoc />
    public async Task<TaskReview> ReviewAsync(ReviewRequest request, CancellationToken ct = default)
    {
        // The diff comes before the model call, so a failed diff still leads to a review with a
        // placeholder in its place, not to NotReviewed.
        var diff = await DiffAsync(request, ct);
        var prompt = Prompt(request, diff);
        var oneShot = new AgentOneShotRequest<TaskVerdict>(
            new AgentOneShotRequest(
                prompt,
                SystemPrompt,
                request.WorktreePath,
                AgentToolAccess.ReadOnly,
                Timeout: Timeout),
            Guardrails);

        AgentChainResult<TaskVerdict> result;
        try
        {
            // Cancellation is not caught anywhere in this method, so a cancelled token ends the
            // review with an exception rather than a NotReviewed verdict.
            result = await roles.RunAsync<TaskVerdict>(ModelRole.Review, oneShot, ct);
        }
        catch (AgentChainExhaustedException ex)
        {
            // Every model failed. This is a review that did not happen, not one that failed, so the merge
            // goes ahead and the reason is on the record. The cost is a sum: the failed models still cost.
            var why = ex.Attempts.Count == 0
                ? "none is set"
                : string.Join("; ", ex.Attempts.Select(a => a.Model.DisplayName + ": " + a.Message));
            // The reason lists each failed attempt as "Model: message", joined by semicolons, so
            // the record names every model that was tried.
            return NotReviewed("No model reviewed it (" + why + ")", ex.TotalCostUsd);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Reviewing task {TaskId} failed", request.Task.Id);
            // Cost is zero here because an arbitrary exception carries no spend; only the
            // exhausted-chain path knows what the attempts cost.
            return NotReviewed("The review failed: " + ex.Message, 0);
        }

        // The guardrail has already rejected a non-approving verdict with no real issue, so a
        // ChangesRequested review reaching this point always has at least one issue left after the
        // filter below.
        var verdict = result.Result.Value;
        return new TaskReview
        {
            Verdict = verdict.Approved ? ReviewVerdict.Approved : ReviewVerdict.ChangesRequested,
            Summary = verdict.Summary,
            Issues = verdict.Approved ? new List<string>() : verdict.Issues.Where(i => !string.IsNullOrWhiteSpace(i)).ToList(),
            Model = result.Result.Model.DisplayName,
            CostUsd = result.TotalCostUsd
        };
    }

    /// <summary>
    /// The change against the session branch, in full, as the checks saw it.
    /// </summary>
    private async Task<string> DiffAsync(ReviewRequest request, CancellationToken ct)
    {
        string diff;
        try
        {
            diff = await branches.DiffAsync(request.WorktreePath, request.SessionBranch, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "The diff for task {TaskId} could not be produced", request.Task.Id);
            return "(The diff could not be produced. Read the changed files instead.)";
        }

        // The limit is counted in UTF-8 bytes, not characters, so on Windows a diff of 10,000
        // three-byte characters, which is 30,000 bytes, is cut even though it has only 10,000
        // characters.
        var encoded = System.Text.Encoding.UTF8.GetBytes(diff);
        if (encoded.Length <= MaxDiffBytes)
        {
            // A diff of exactly MaxDiffBytes is returned whole; only a longer one is cut.
            return diff;
        }

        // Cut on a character boundary, then say plainly that it was cut, so the reviewer does not take a
        // truncated diff for a complete one.
        return System.Text.Encoding.UTF8.GetString(encoded, 0, MaxDiffBytes).TrimEnd('\uFFFD')
               + "\n\n(The diff was cut short to fit. Read the changed files for the rest.)";
    }

    /// <summary>
    /// The task and the change, in one prompt. The author's own summary comes with it, because saying why
    /// the change is the way it is is often the difference between a fault and a judgement call.
    /// </summary>
    private static string Prompt(ReviewRequest request, string diff)
    {
        // An empty summary and an empty check list are spelled out as words, so the model never
        // reads a blank as something that was left out by mistake.
        return new System.Text.StringBuilder()
            .AppendLine($"Task: {request.Task.Title}")
            .AppendLine()
            .AppendLine(request.Task.Body)
            .AppendLine()
            .AppendLine($"The author says: {(string.IsNullOrWhiteSpace(request.Task.FinishSummary) ? "(no summary)" : request.Task.FinishSummary)}")
            .AppendLine($"Checks passed: {(request.PassedChecks.Count == 0 ? "none are set up for this repo" : string.Join(", ", request.PassedChecks))}")
            .AppendLine()
            .AppendLine($"The change against {request.SessionBranch}:")
            .AppendLine("```diff")
            .AppendLine(diff)
            .AppendLine("```")
            .ToString();
    }

    private static TaskReview NotReviewed(string why, double cost) => new()
    {
        Verdict = ReviewVerdict.NotReviewed,
        Summary = why,
        CostUsd = cost
    };
}

/// <summary>
/// What the reviewing model answers. The summary is shown to the user; the issues are handed back to the
/// author when the task is sent back, so each one is written for that reader.
/// </summary>
internal sealed record TaskVerdict(bool Approved, string Summary, IReadOnlyList<string> Issues);

using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;

namespace Cerberus.Core.Orchestration;

/// <summary>
/// What an agent is told, and how the receipt is written down, both in one place so the prompt that carries the tool matches the tool it carries. Split from the request records so the records read as flat, like the other work records (the review's ReviewRequest, the server's NewAgentRequest).
/// </summary>
public static class TaskPrompt
{
    /// <summary>
    /// Appended to every task's prompt so an agent that runs clear of the orchestrator knows the call it makes back. It is what makes the dependencies real: an agent that finishes, sees its branch merge clean, and calls finish_task is landed without anyone clicking anything.
    ///
    /// finish_task is a call rather than a line the agent prints: an earlier worker printed a DONE line, something had to watch it for one, and when the watcher missed it the task ran out its wall clock, timed out, and retried, repeating work that was already committed. A tool call is the agent announcing it exactly when it decided, and the response comes back while it is still there to act on it.
    /// </summary>
    public const string Contract =
        "You are one of the agents in a Cerberus session. When the task is complete and your changes are committed, "
        + "call the finish_task tool with the task id and a short summary of what you did. "
        + "If you need a decision from the person, ask and stop, without calling finish_task.";

    /// <summary>
    /// The run's version of Contract: it asks for commits as the work goes, since a run has no
    /// session task to report to, and adds needs_planning as a way out before anything changes, so
    /// an instruction too big for one branch is sent back rather than half done.
    /// </summary>
    public const string RunContract =
        "You are working on a Cerberus run: one instruction, in this worktree, on this branch. "
        + "Commit your work as you go. When it is complete and committed, call the finish_task tool with the task id "
        + "and a short summary of what you did. If you need a decision from the person that a short answer settles, "
        + "ask and stop, without calling finish_task. If the instruction turns out to need planning, because it needs "
        + "several branches or repos or is much bigger than it suggests, call the needs_planning tool with the task id, "
        + "why, and what you found, before changing anything.";

    /// <summary>
    /// How many characters from the end of a failed check's output CheckFailed sends back. An
    /// output of 10,000 characters keeps only its last 4,000; a shorter one is sent whole.
    /// </summary>
    const int OutputTail = 4000;
    /// <summary>
    /// Closes every message that asks the agent to carry on, so each one ends by asking for
    /// finish_task again and the task can land without someone stepping in.
    /// </summary>
    const string FinishAgain = "When it is done and committed, call finish_task again.";

    /// <summary>Sent instead of the message when the agent could not be resumed and stood up afresh, which says out loud what the transcript describes faithfully.</summary>
    public const string Resumed =
        "Cerberus was restarted while you worked on this task. Carry on from where you were. " + FinishAgain;

    /// <summary>Sent instead of <see cref="Resumed"/> when the agent went away because someone paused the run rather than because a worker restarted: both need carrying on from where the work stopped, but a message about a restart would be a lie. Resuming and restarting have the same shape from here.</summary>
    public const string ResumedAfterPause =
        "The run was paused and has now resumed. Carry on from where you were. " + FinishAgain;

    /// <summary>Closes the message a continuation that had to start over sends in place of the summary Cerberus would otherwise have worked out and put here.</summary>
    public const string StartedOver = "The earlier conversation could not be resumed, so this one started over.";

    /// <summary>A new instruction a person gave an agent that had finished or waited, left intact with the transcript, so it is worked in the context of what was already done.</summary>
    public static string Reopened(string message) => message + "\n\n" + FinishAgain;

    /// <summary>
    /// Builds the opening message for a task. The prerequisites are expected to have landed
    /// already, with their summaries. retryReason is added only when it holds more than whitespace.
    /// earlierWork tells the agent to look at what the worktree already holds before it starts.
    /// </summary>
    public static string First(CerberusTask task, string branch, PlanReference? plan,
        IReadOnlyList<CerberusTask> prerequisites, string? retryReason, bool earlierWork)
    {
        var intro = new StringBuilder()
            .AppendLine($"You are working on: {task.Title}")
            .AppendLine($"Task id (for finish_task): {task.Id}")
            .AppendLine()
            .AppendLine(task.Body)
            .AppendLine()
            .AppendLine($"Your working directory is a git worktree on branch {branch}, which starts from the session branch.");

        // The plan's path is only named here, not read, so a task with no plan gets no line at
        // all.
        if (plan != null)
            intro.AppendLine($"This task is part of the plan \"{plan.Title}\". Read it for context: {plan.Path}");

        // A worktree cuts from the session branch as it stood when the task dispatched, so a
        // prerequisite that landed afterwards (or a cross-session edge, off a branch this session
        // never saw) is left out. Named here so the agent inspects its own inputs rather than
        // reimplementing one: a missing dependency otherwise surfaces as a rebuild, or nothing at
        // all when the code happened to land in the same place anyway.
        if (prerequisites.Count > 0)
        {
            intro.AppendLine().AppendLine("These tasks landed before yours, and your branch already contains their work:");
            // A prerequisite with no summary, or only whitespace, shows as its title alone, so the
            // line never ends in a dangling colon.
            foreach (var p in prerequisites)
                intro.AppendLine(string.IsNullOrWhiteSpace(p.FinishSummary) ? "- " + p.Title : "- " + p.Title + ": " + p.FinishSummary);
        }

        if (earlierWork)
            intro.AppendLine().AppendLine("This worktree already holds earlier work on this task. Review its commits and any uncommitted changes before you continue.");

        // Goes after the earlier-work note, so the reason the last attempt stopped is the last
        // thing read before the closing instruction.
        if (!string.IsNullOrWhiteSpace(retryReason))
            intro.AppendLine($"The earlier attempt was blocked: {retryReason}");

        return intro.AppendLine().AppendLine("Commit your changes as you go.").ToString();
    }

    /// <summary>Sent when the agent said it was done with changes it had not committed. Landing only moves commits, so without this a completed task would fail for want of a `git add`, which nobody asked the agent to know.</summary>
    public static string CommitFirst(IReadOnlyList<string> untracked) => untracked.Count > 0
        ? "Your worktree has changes that are not committed, so Cerberus cannot land it. Commit your work. "
          + "These files are not tracked yet:\r\n" + string.Join('\n', untracked.Select(f => "- " + f)) + "\r\n\r\n"
          + "Commit the ones that are part of your work. For build or check output, add its path to the repo's local "
          + "exclude file (`git rev-parse --git-path info/exclude` prints where it is) rather than committing it or "
          + "changing .gitignore. " + FinishAgain
        : "Your worktree has changes that are not committed, so Cerberus cannot land it. Commit your work. " + FinishAgain;

    /// <summary>
    /// An empty or whitespace summary ends the heading with a full stop rather than ": ". An empty
    /// Issues list gives a heading with no bullets under it.
    /// </summary>
    public static string ReviewChanges(TaskReview review) =>
        $"A review of your change found problems to fix before it can land{(string.IsNullOrWhiteSpace(review.Summary) ? "." : ": " + review.Summary)}\r\n"
        + string.Join('\n', review.Issues.Select(i => "- " + i))
        + "\r\n\r\nFix them and commit. " + FinishAgain;

    /// <summary>
    /// The agent merges the session branch into its own branch rather than rebasing, so the commits
    /// it has already made stay as they are.
    /// </summary>
    public static string Conflicted(IReadOnlyList<string> files, string sessionBranch) =>
        $"Your branch conflicts with the session branch, which other tasks have landed on. Conflicting files:\r\n"
        + string.Join('\n', files.Select(f => "- " + f))
        + $"\r\n\r\nRun `git merge {sessionBranch}`, resolve the conflicts, and commit the merge. " + FinishAgain;

    public static string CheckFailed(CheckResult result)
    {
        // Output can run to thousands of lines, and the task produced it; putting it all back in
        // tokens the agent already has bought nothing but cost. The tail is where a build says
        // what went wrong, so it is the part worth sending.
        var output = result.PlainOutput();
        // The range operator takes the last OutputTail characters. The length check comes first
        // because slicing past the start would throw on shorter output.
        var tail = output.Length > OutputTail ? output[^OutputTail..] : output;
        return $"The {result.CheckName} check (`{result.Command}`) failed on your branch after it caught up with the session branch. "
            + "The end of its output:\r\n\r\n" + tail
            + "\r\n\r\nFix the cause and commit. " + FinishAgain;
    }
}

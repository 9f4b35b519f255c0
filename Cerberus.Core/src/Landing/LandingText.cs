/*
 * Builds the text of a landing. The title is the session name, and the Markdown body lists landed
 * tasks, configured checks, dropped tasks and an optional footer. The merge commit message is a
 * fixed prefix line followed by that body.
 */
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Verify;

namespace Cerberus.Core.Landing;

public static class LandingText
{
    public static string Title(Session session) => session.Name;

    public static string Body(IReadOnlyList<CerberusTask> landed,
        IReadOnlyList<CerberusTask> dropped, IReadOnlyList<RepoCheck> checks, string? footer)
    {
        var body = new System.Text.StringBuilder();

        body.AppendLine("## Tasks").AppendLine();
        foreach (var task in landed)
        {
            // A blank finish summary gives just "- Title"; otherwise the line is "- Title:
            // summary".
            var summary = string.IsNullOrWhiteSpace(task.FinishSummary)
                ? "- " + task.Title
                : "- " + task.Title + ": " + task.FinishSummary;
            body.AppendLine(summary);
        }

        // The Checks and Not included sections are left out when their lists are empty, but the
        // Tasks heading is always written, even with no landed tasks.
        if (checks.Count > 0)
        {
            body.AppendLine().AppendLine("## Checks").AppendLine();
            foreach (var check in checks)
                body.AppendLine($"- {check.Name} (`{check.Command}`)");
        }

        if (dropped.Count > 0)
        {
            body.AppendLine().AppendLine("## Not included").AppendLine();
            foreach (var task in dropped)
                body.AppendLine($"- {task.Title}");
        }

        if (!string.IsNullOrWhiteSpace(footer))
            body.AppendLine().AppendLine(footer.Trim());

        return body.ToString();
    }

    /// <summary>
    /// Example: a session named auth gives "Merge session auth", a blank line, then the body.
    /// </summary>
    public static string MergeMessage(Session session, string body)
        => "Merge session " + session.Name + "\n\n" + body;
}

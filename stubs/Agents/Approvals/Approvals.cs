// Stand-in for outside code (Mythetech.Agents approvals): tool requests, the evaluator contract and shell command patterns.
using System.Text;
using System.Text.RegularExpressions;

namespace Mythetech.Agents.Approvals;

public enum AgentToolKind { Shell, File }

public enum AgentToolApprovalDecision { Allow, Ask }

/// <param name="Command">The shell command, or for a file tool the path it touches.</param>
public sealed record AgentToolRequest(AgentToolKind Kind, string Command);

public sealed record AgentToolApprovalContext(string WorkingDirectory);

/// <summary>Decides whether a tool an agent wants runs at once or waits for the person.</summary>
public interface IAgentToolApprovalEvaluator
{
    AgentToolApprovalDecision Evaluate(AgentToolRequest request, AgentToolApprovalContext context);
}

/// <summary>
/// Auto-approve patterns, one per line. A command matches when every clause of it (split on
/// <c>&amp;&amp; || ; |</c>) starts with a pattern at a word boundary; <c>*</c> in a pattern matches any text.
/// A <c>cd</c> into the working directory (or below it) is always allowed. Clauses with command
/// substitution or an output redirect never match.
/// </summary>
public sealed class ShellCommandPatterns
{
    private readonly List<(string Text, Regex Regex)> _patterns;

    public ShellCommandPatterns(string patternsText)
    {
        _patterns = (patternsText ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(line => !line.StartsWith('#'))
            .Select(line => (line, new Regex("^" + string.Join(".*", line.Split('*').Select(Regex.Escape)) + @"(\s|$)",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
            .ToList();
    }

    public bool Matches(string command, string workingDirectory)
    {
        var clauses = Clauses(command);
        return clauses.Count > 0 && clauses.All(clause => Allowed(clause, workingDirectory));
    }

    /// <summary>Patterns that would allow the clauses of <paramref name="command"/> not allowed yet: the program and its subcommand.</summary>
    public IReadOnlyList<string> Suggest(string command, string workingDirectory) =>
        Clauses(command)
            .Where(clause => !Allowed(clause, workingDirectory))
            .Select(clause =>
            {
                var words = clause.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return words.Length > 1 && Regex.IsMatch(words[1], @"^[A-Za-z][\w.-]*$") ? words[0] + " " + words[1] : words[0];
            })
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    private bool Allowed(string clause, string workingDirectory)
    {
        if (clause.Contains("$(") || clause.Contains('`') || clause.Contains('>'))
            return false;
        if (IsCdInside(clause, workingDirectory))
            return true;
        return _patterns.Any(p => p.Regex.IsMatch(clause));
    }

    private static bool IsCdInside(string clause, string workingDirectory)
    {
        var words = clause.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 2 || words[0] != "cd" || string.IsNullOrEmpty(workingDirectory))
            return false;
        var root = Path.GetFullPath(workingDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var target = Path.GetFullPath(Path.Combine(root, words[1].Trim('"', '\''))).TrimEnd(Path.DirectorySeparatorChar);
        return target == root || target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>Splits on unquoted <c>&amp;&amp;</c>, <c>||</c>, <c>;</c>, <c>|</c> and newlines; clauses are trimmed.</summary>
    private static List<string> Clauses(string command)
    {
        var clauses = new List<string>();
        var current = new StringBuilder();
        char quote = '\0';
        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                current.Append(c);
            }
            else if (c is '"' or '\'')
            {
                quote = c;
                current.Append(c);
            }
            else if (c is ';' or '|' or '\n' or '&' && !(c == '&' && (i + 1 >= command.Length || command[i + 1] != '&')))
            {
                clauses.Add(current.ToString());
                current.Clear();
                if (i + 1 < command.Length && command[i + 1] == c) i++;
            }
            else
            {
                current.Append(c);
            }
        }
        clauses.Add(current.ToString());
        return clauses.Select(c => Regex.Replace(c.Trim(), @"\s+", " ")).Where(c => c.Length > 0).ToList();
    }
}

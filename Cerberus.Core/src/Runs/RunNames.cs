namespace Cerberus.Core.Runs;

using System;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// Short names for runs, drawn from the instruction they were started with.
/// </summary>
public static partial class RunNames
{
    /// <summary>
    /// Length is in UTF-16 chars, not words or display width.
    /// </summary>
    private const int MaxLength = 60;

    /// <summary>The run's name, taken from its first line of real text;
    /// blank lines are skipped, and runs of whitespace within the line are
    /// collapsed to a single space.</summary>
    public static string FromInstruction(string instruction)
    {
        // Splitting on '\n' alone leaves '\r' behind, but the whitespace collapse and trim remove
        // it. Null or all-blank input throws.
        var firstLine = (instruction ?? string.Empty).Split('\n')
            .Select(l => Whitespace().Replace(l, " ").Trim())
            .FirstOrDefault(l => l.Length > 0)
            ?? throw new ArgumentException(
                "A run needs an instruction to be named from.", nameof(instruction));

        if (firstLine.Length <= MaxLength)
        {
            return firstLine;
        }

        // Break at a word so a name never ends in a syllable cut mid-word.
        var breakAt = firstLine.LastIndexOf(' ', MaxLength);
        // LastIndexOf searches backward from index 60, so a space exactly at 60 still counts. With
        // no space, or one only at index 0, the cut is a hard 60 chars, e.g. a 70-char URL becomes
        // its first 60.
        return firstLine[..(breakAt > 0 ? breakAt : MaxLength)].TrimEnd();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}

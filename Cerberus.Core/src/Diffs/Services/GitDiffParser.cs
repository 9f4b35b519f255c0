using System.Text.RegularExpressions;

namespace Cerberus.Core.Diffs.Services;

/// <summary>
/// Pure parsing of git porcelain and patch output - no processes, no filesystem. Every
/// path is returned repo-relative with forward slashes, as git emits it under -z, where
/// paths are never quoted.
/// </summary>
internal static class GitDiffParser
{
    /// <summary>
    /// Groups 2 and 4 are optional because git omits the count when it is 1, so "@@ -5 +5 @@" is
    /// one line on each side; group 5 keeps any section text after the closing @@.
    /// </summary>
    private static readonly Regex _hunkHeader = new(
        @"^@@ -(\d+)(?:,(\d+))? \+(\d+)(?:,(\d+))? @@ ?(.*)$", RegexOptions.Compiled);

    internal sealed record NameStatusEntry(DiffFileStatus Status, string Path, string? OldPath);

    /// <summary>
    /// Parses "git diff -M --name-status -z" output: NUL-terminated records where a
    /// rename or copy occupies three tokens - the status letter (possibly carrying a
    /// similarity score) followed by old and new paths.
    /// </summary>
    public static IReadOnlyList<NameStatusEntry> ParseNameStatus(string output)
    {
        var tokens = output.Split('\0');
        var entries = new List<NameStatusEntry>();
        var i = 0;
        while (i < tokens.Length)
        {
            var letter = tokens[i];
            if (letter.Length == 0)
            {
                i++;
                continue;
            }

            var renamed = letter[0] is 'R' or 'C';
            if (renamed)
            {
                // A rename record cut short after its status letter is dropped, and so is
                // everything after it.
                if (i + 2 >= tokens.Length)
                {
                    break;
                }

                var status = letter[0] == 'R' ? DiffFileStatus.Renamed : DiffFileStatus.Copied;
                // Under -M git writes the old path before the new, so the second token is the
                // source and the third the destination.
                entries.Add(new NameStatusEntry(status, tokens[i + 2], OldPath: tokens[i + 1]));
                i += 3;
            }
            else
            {
                // Here a status letter with no path token after it ends parsing, since the output
                // is incomplete.
                if (i + 1 >= tokens.Length)
                {
                    break;
                }

                // Any letter not mapped in StatusFor, such as 'M' or 'U', is reported as Modified.
                entries.Add(new NameStatusEntry(StatusFor(letter[0]), tokens[i + 1], OldPath: null));
                i += 2;
            }
        }

        return entries;
    }

    internal sealed record NumstatEntry(string Path, int Added, int Deleted, bool IsBinary);

    /// <summary>
    /// Parses "--numstat -z" output. Normal records read "added deleted path" in one
    /// NUL-terminated token, but a renamed path reads an empty path field followed by
    /// old and new paths as separate tokens - only the new path is kept.
    /// </summary>
    public static IReadOnlyList<NumstatEntry> ParseNumstat(string output)
    {
        var tokens = output.Split('\0');
        var entries = new List<NumstatEntry>();
        var i = 0;
        while (i < tokens.Length)
        {
            var fields = tokens[i].Split('\t', 3);
            // Tokens without two tabs are skipped, including the empty token after the final NUL
            // and the bare path tokens of a rename.
            if (fields.Length < 3)
            {
                i++;
                continue;
            }

            // Git writes "-\t-" for a binary file, so both counts fall back to 0 through the
            // failed parses below.
            var isBinary = fields[0] == "-" && fields[1] == "-";
            var added = int.TryParse(fields[0], out var parsedAdded) ? parsedAdded : 0;
            var deleted = int.TryParse(fields[1], out var parsedDeleted) ? parsedDeleted : 0;

            string path;
            // An empty path field means a rename: the next token is the old path and the one after
            // it the new, e.g. "3\t1\t", "a.txt", "b.txt" keeps b.txt and moves three tokens on.
            if (fields[2].Length == 0)
            {
                if (i + 2 >= tokens.Length)
                {
                    break;
                }

                path = tokens[i + 2];
                i += 3;
            }
            else
            {
                path = fields[2];
                i++;
            }

            entries.Add(new NumstatEntry(path, added, deleted, isBinary));
        }

        return entries;
    }

    internal sealed record StatusSummary(bool HasChanges, IReadOnlyList<string> Untracked);

    /// <summary>
    /// Parses "git status --porcelain -z" output, detecting whether the working tree
    /// has anything at all to report and which paths are untracked.
    /// </summary>
    public static StatusSummary ParseStatus(string output)
    {
        var tokens = output.Split('\0');
        var untracked = new List<string>();
        var hasChanges = false;
        var i = 0;
        while (i < tokens.Length)
        {
            var token = tokens[i];
            // A real entry is at least two status characters, a space and a one-character path, so
            // anything shorter, including the empty trailing token, is skipped.
            if (token.Length < 4)
            {
                i++;
                continue;
            }

            hasChanges = true;
            var code = token[..2];
            if (code == "??")
            {
                // The path starts after the two-character code and its separating space, e.g. "??
                // x.txt" yields "x.txt".
                untracked.Add(token[3..]);
            }

            // A rename or copy entry carries the old path as a second record.
            i += code.Contains('R') || code.Contains('C') ? 2 : 1;
        }

        return new StatusSummary(hasChanges, untracked);
    }

    /// <summary>
    /// Splits "-z" output on NUL terminators, dropping the empty trailing entry.
    /// </summary>
    public static IReadOnlyList<string> SplitNulTerminated(string output)
        => output.Split('\0', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Builds a file patch from a plain unified diff with an @@ header per hunk.
    /// </summary>
    public static FilePatch ParsePatch(string patch)
    {
        var hunks = new List<DiffHunk>();
        List<DiffLine>? lines = null;
        var header = Match.Empty;
        var oldNumber = 0;
        var newNumber = 0;
        var oldRemaining = 0;
        var newRemaining = 0;
        var sawFileHeader = false;

        foreach (var raw in patch.Split('\n'))
        {
            var line = raw.TrimEnd('\r');

            // While the header's line counts are unfinished, every line belongs to the hunk, so a
            // body line that begins with "diff --git " or "@@" is not mistaken for a header.
            if (lines != null && (oldRemaining > 0 || newRemaining > 0))
            {
                if (line.StartsWith('\\'))
                {
                    // "\ No newline at end of file" applies to the line just read.
                    lines[^1] = lines[^1] with { NoNewlineAtEnd = true };
                    continue;
                }

                // An empty line counts as context with empty text, because some tools strip the
                // leading space from blank context lines.
                var marker = line.Length > 0 ? line[0] : ' ';
                var text = line.Length > 0 ? line[1..] : string.Empty;
                switch (marker)
                {
                    case '+':
                        lines.Add(new DiffLine(DiffLineKind.Added, text, null, newNumber++));
                        newRemaining--;
                        continue;
                    case '-':
                        lines.Add(new DiffLine(DiffLineKind.Deleted, text, oldNumber++, null));
                        oldRemaining--;
                        continue;
                    default:
                        // Context line - a malformed blank line still counts toward
                        // the hunk rather than ending it early.
                        lines.Add(new DiffLine(DiffLineKind.Context, text, oldNumber++, newNumber++));
                        oldRemaining--;
                        newRemaining--;
                        continue;
                }
            }

            if (line.StartsWith("diff --git ", StringComparison.Ordinal))
            {
                // Only the first "diff --git" header is taken; stopping at the second keeps a
                // second file's hunks out of this patch.
                if (sawFileHeader)
                {
                    // A second file section - only the first one is displayed.
                    break;
                }

                sawFileHeader = true;
                continue;
            }

            if (line.StartsWith("Binary files ", StringComparison.Ordinal) || line == "GIT binary patch")
            {
                // A binary marker discards any hunks already gathered and returns a patch with no
                // text.
                return new FilePatch { IsBinary = true };
            }

            // This covers a no-newline marker that comes after the hunk counts have already
            // reached zero.
            if (line.StartsWith('\\') && lines is { Count: > 0 })
            {
                lines[^1] = lines[^1] with { NoNewlineAtEnd = true };
                continue;
            }

            var headerMatch = _hunkHeader.Match(line);
            if (!headerMatch.Success)
            {
                continue;
            }

            // Close the previous hunk before the new header replaces the match and line buffer;
            // the first call does nothing because the header is still Match.Empty.
            AddHunk(hunks, header, lines);
            header = headerMatch;
            lines = [];
            oldNumber = int.Parse(headerMatch.Groups[1].Value);
            oldRemaining = CountOf(headerMatch.Groups[2]);
            newNumber = int.Parse(headerMatch.Groups[3].Value);
            newRemaining = CountOf(headerMatch.Groups[4]);
        }

        // Pad an unfinished hunk with blank context lines up to its declared length.
        while (lines != null && oldRemaining > 0 && newRemaining > 0)
        {
            lines.Add(new DiffLine(DiffLineKind.Context, string.Empty, oldNumber++, newNumber++));
            oldRemaining--;
            newRemaining--;
        }

        // This closes the last hunk; a patch with no @@ header gives a FilePatch with no hunks.
        AddHunk(hunks, header, lines);
        return new FilePatch { Hunks = hunks };
    }

    /// <summary>
    /// Builds a patch for a previously untracked file, which <c>git diff</c> has no
    /// record of: every content line reads as added, with a single @@ header.
    /// </summary>
    public static FilePatch ForNewFile(string content)
    {
        if (content.Length == 0)
        {
            return new FilePatch();
        }

        // With a trailing newline, Split leaves an empty last element that is not a line: "a\nb\n"
        // gives three parts but two lines.
        var all = content.Split('\n');
        var trailingNewline = content.EndsWith('\n');
        var count = trailingNewline ? all.Length - 1 : all.Length;

        var lines = new List<DiffLine>(count);
        for (var i = 0; i < count; i++)
        {
            lines.Add(new DiffLine(DiffLineKind.Added, all[i].TrimEnd('\r'), null, i + 1));
        }

        if (!trailingNewline)
        {
            // count is at least 1 here because content is not empty, so lines[^1] exists.
            lines[^1] = lines[^1] with { NoNewlineAtEnd = true };
        }

        // Old start and count of 0 match git's "@@ -0,0 +1,n @@" header for a file added from
        // nothing.
        return new FilePatch { Hunks = [new DiffHunk(0, 0, 1, count, string.Empty, lines)] };
    }

    /// <summary>
    /// Git's own binary heuristic: any NUL byte in the leading data of a file makes it
    /// treated as binary rather than shown as text.
    /// </summary>
    public static bool LooksBinary(ReadOnlySpan<byte> head) => head.IndexOf((byte)0) >= 0;

    private static void AddHunk(List<DiffHunk> hunks, Match header, List<DiffLine>? lines)
    {
        if (lines == null || !header.Success)
        {
            return;
        }

        hunks.Add(new DiffHunk(
            int.Parse(header.Groups[1].Value),
            CountOf(header.Groups[2]),
            int.Parse(header.Groups[3].Value),
            CountOf(header.Groups[4]),
            header.Groups[5].Value,
            lines));
    }

    /// <summary>
    /// An omitted count means a single line, as in a unified diff header.
    /// </summary>
    private static int CountOf(Group group) =>
        group.Success ? int.Parse(group.Value) : 1;

    private static DiffFileStatus StatusFor(char letter) => letter switch
    {
        'A' => DiffFileStatus.Added,
        'D' => DiffFileStatus.Deleted,
        'T' => DiffFileStatus.TypeChanged,
        _ => DiffFileStatus.Modified,
    };
}

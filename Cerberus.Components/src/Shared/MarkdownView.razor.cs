using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shared;

/// <summary>
/// Renders markdown with a leading YAML front matter block stripped, or a
/// placeholder when there is nothing to show.
/// </summary>
public partial class MarkdownView : ComponentBase
{
    [Parameter] public string? Markdown { get; set; }
    [Parameter] public string Placeholder { get; set; } = "Nothing written yet";

    private const string FrontMatterDelimiter = "---";

    private string _body = string.Empty;
    private string? _source;

    protected override void OnParametersSet()
    {
        // Skips re-splitting unchanged text on every parent render.
        if (Markdown == _source)
        {
            return;
        }

        _source = Markdown;
        _body = WithoutFrontMatter(Markdown ?? string.Empty);
    }

    /// <summary>
    /// Drops a front matter block delimited by <c>---</c> lines at the start;
    /// left in, its closing delimiter would render as a setext heading.
    /// </summary>
    private static string WithoutFrontMatter(string markdown)
    {
        // Splitting on '\n' leaves a trailing '\r' on CRLF lines, which the Trim calls below
        // absorb.
        string[] lines = markdown.Split('\n');
        if (lines.Length == 0 || lines[0].Trim() != FrontMatterDelimiter)
        {
            return markdown;
        }

        // Searching starts at line 1 so the opening delimiter can't count as its own closer. An
        // unclosed block leaves the text as is. For "---\na: 1\n---\n# T" the closer is index 2,
        // leaving "# T".
        var closing = Array.FindIndex(lines, 1, line => line.Trim() == FrontMatterDelimiter);
        return closing < 0
            ? markdown
            : string.Join('\n', lines.Skip(closing + 1));
    }
}

/*
 * Turns an editor command template into a command line for one path.
 */
namespace Cerberus.Core.Editor;

public static class EditorCommand
{
    public const string PathToken = "{path}";

    /// <summary>
    /// A null, empty or whitespace template gives null; otherwise each {path} is replaced unquoted,
    /// so "code {path}" with /src gives "code /src".
    /// </summary>
    public static string? Build(string? template, string path)
        => string.IsNullOrWhiteSpace(template) ? null : template.Replace(PathToken, path);
}

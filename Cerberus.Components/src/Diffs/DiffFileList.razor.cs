using Cerberus.Components.Theme;
using Cerberus.Core.Diffs;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;

namespace Cerberus.Components.Diffs;

/// <summary>
/// Dense file rows for one diff: a status letter, the path with its directory set back, and
/// line counts. Stateless; the consumer owns selection.
/// </summary>
public partial class DiffFileList : ComponentBase
{
    [Parameter, EditorRequired]
    public IReadOnlyList<DiffFile> Files { get; set; } = Array.Empty<DiffFile>();

    /// <summary>The selected file, or null for none.</summary>
    [Parameter]
    public DiffFile? Selected { get; set; }

    [Parameter]
    public EventCallback<DiffFile> OnSelected { get; set; }

    /// <summary>
    /// Keeps the trailing slash so the directory and name concatenate back to the full path;
    /// "src/a.cs" gives "src/".
    /// </summary>
    private static string DirectoryOf(string path)
    {
        var separator = path.LastIndexOf('/');
        return separator < 0 ? string.Empty : path[..(separator + 1)];
    }

    /// <summary>
    /// With no slash, LastIndexOf returns -1 and the slice starts at 0, giving the whole path.
    /// </summary>
    private static string NameOf(string path) => path[(path.LastIndexOf('/') + 1)..];
}

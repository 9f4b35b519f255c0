/*
 * Opens a folder in an external editor, reporting success as a bool.
 */
namespace Cerberus.Core.Editor;

public interface IEditorLauncher
{
    Task<bool> OpenAsync(string folder, CancellationToken ct = default);
}

// Stand-in for outside code (Mythetech.Framework files): picker and reveal contracts (the picker itself is a UI dialog).
namespace Mythetech.Framework.Infrastructure.Files;

/// <summary>Asks the user for folders or files; an empty array means cancelled.</summary>
public interface IFileOpenService
{
    Task<string[]> OpenFolderAsync(string title, string? initialDirectory = null, bool allowMultiple = false);

    Task<string[]> OpenFileAsync(string title, bool multiple = false, FileFilter[]? filters = null);
}

/// <summary>A named set of file extensions (without dots) for a file picker.</summary>
public sealed record FileFilter(string Name, params string[] Extensions);

/// <summary>Reveals a folder in the system file manager.</summary>
public interface IShowFileService
{
    Task ShowFolderAsync(string path);
}

namespace Cerberus.Core.Storage;

/// <summary>
/// Where tasks, plans and workspaces are stored. One root, one layout.
/// </summary>
public sealed class StorageOptions
{
    /// <summary>
    /// Name of the variable whose value a caller can pass to Default to move the whole storage
    /// root.
    /// </summary>
    public const string EnvironmentVariable = "CERBERUS_HOME";

    /// <summary>
    /// The given environment root wins; otherwise ~/.cerberus under the user profile.
    /// </summary>
    public static StorageOptions Default(string environmentRoot) => new()
    {
        Root = string.IsNullOrWhiteSpace(environmentRoot)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cerberus")
            : Path.GetFullPath(environmentRoot)
    };

    /// <summary>
    /// Every other path is built under this root, so changing it moves tasks, plans, worktrees and
    /// configs together.
    /// </summary>
    public required string Root { get; init; }
}

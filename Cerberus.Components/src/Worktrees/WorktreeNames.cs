namespace Cerberus.Components.Worktrees;

using System.Collections.Concurrent;
using Cerberus.Core.Worktrees;

/// <summary>
/// Each worktree's name, recorded by worktree id. The name changes when a
/// branch is renamed, so every name recorded replaces the one held before.
/// </summary>
public sealed class WorktreeNames
{
    private readonly ConcurrentDictionary<Guid, string> _names = new();

    /// <summary>
    /// Raised once a worktree's name changes, so listeners can re-read it.
    /// Recording a name that is already held raises nothing.
    /// </summary>
    public event Action? NamesChanged;

    /// <summary>
    /// Records a name, raising <see cref="NamesChanged"/> only when it differs
    /// from the one already held for that worktree.
    /// </summary>
    public void Record(Worktree worktree)
    {
        // Check then write is not atomic: two callers racing with different names can both write
        // and both raise, and the last write wins.
        if (_names.TryGetValue(worktree.Id, out var current) && current == worktree.Name)
        {
            return;
        }
        _names[worktree.Id] = worktree.Name;
        NamesChanged?.Invoke();
    }

    /// <summary>
    /// Returns null for a worktree never recorded.
    /// </summary>
    public string? Find(Guid worktreeId) => _names.GetValueOrDefault(worktreeId);
}

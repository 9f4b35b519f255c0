namespace Cerberus.Components.Tasks;

/// <summary>
/// The chosen task layout, shared by the toggle and the page.
/// </summary>
public sealed class TasksViewState
{
    public TasksViewKind Kind { get; private set; } = TasksViewKind.Board;

    public event Action? KindChanged;

    public void SetKind(TasksViewKind kind)
    {
        if (Kind == kind)
            return;

        Kind = kind;
        KindChanged?.Invoke();
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cerberus.Core.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Cerberus.Components.Tasks;

/// <summary>
/// Editor for a task's "depends on" relation. The candidate list is every other task that
/// targets the same project as this one (or, for a task without a project, every other task
/// without one).
///
/// A change the store refuses (a cycle, a self-edge) surfaces here as the exception's own
/// message — there is no client-side cycle check, so the rule cannot drift from the one the
/// store enforces.
/// </summary>
public class TaskDependencyPicker : ComponentBase
{
    /// <summary>
    /// Id of the task whose dependencies were last loaded; a new Task parameter with the same id
    /// keeps the local selection instead of reloading it.
    /// </summary>
    private System.Guid _loadedTaskId;
    private IReadOnlyCollection<System.Guid> _selected = System.Array.Empty<System.Guid>();

    /// <summary>Bumped after a rejected change so the select re-renders from its unchanged
    /// value. Without this, a rejected change leaves the UI claiming an edge the store refused.</summary>
    private int _selectVersion;
    /// <summary>
    /// Message from the last refused change, cleared on the next accepted change or when another
    /// task is loaded.
    /// </summary>
    private string? _error;

    [Parameter, EditorRequired] public CerberusTask Task { get; set; } = null!;

    [Parameter] public IReadOnlyList<CerberusTask> Tasks { get; set; } = Array.Empty<CerberusTask>();

    [Inject] private ITaskService TaskService { get; set; } = null!;

    /// <summary>The tasks this one may depend on: every other task in the list whose target
    /// project matches this task's, where two tasks without a project count as matching.</summary>
    public IReadOnlyList<CerberusTask> Candidates =>
        Tasks.Where(t => t.Id != Task.Id
            && t.TargetProjectId.HasValue == Task.TargetProjectId.HasValue
            && (!t.TargetProjectId.HasValue || t.TargetProjectId == Task.TargetProjectId))
            .ToList();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "task-dependency-picker");

        builder.OpenComponent<MudSelect<System.Guid>>(2);
        builder.AddComponentParameter(3, "Label", "Depends on");
        builder.AddComponentParameter(4, "MultiSelection", true);
        builder.AddComponentParameter(5, "ListClass", "pa-1");
        builder.AddComponentParameter(6, "Dense", true);
        builder.AddComponentParameter(7, "SelectedValues", _selected);
        builder.AddComponentParameter(8, "SelectedValuesChanged",
            EventCallback.Factory.Create<IReadOnlyCollection<System.Guid>>(this, ChangeAsync));
        builder.AddComponentParameter(9, "ToStringFunc", new Func<System.Guid, string>(TitleOf));
        // Candidates is rebuilt on each read, so disabling and the helper text always track the
        // current Tasks list.
        builder.AddComponentParameter(10, "Disabled", Candidates.Count == 0);
        builder.AddComponentParameter(11, "HelperText", Candidates.Count == 0 ? "No other tasks in this repo" : null);
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(items =>
        {
            foreach (var candidate in Candidates)
            {
                items.OpenComponent<MudSelectItem<System.Guid>>(13);
                items.AddComponentParameter(14, "Value", candidate.Id);
                items.AddAttribute(15, "ChildContent", (RenderFragment)(item => item.AddContent(16, candidate.Title)));
                items.CloseComponent();
            }
        }));
        // Keying the select by the version forces a fresh instance whenever the counter moves, so
        // it drops its own idea of the selection and takes _selected again.
        builder.SetKey(_selectVersion);
        builder.CloseComponent();

        if (_error != null)
        {
            builder.OpenComponent<MudText>(17);
            builder.AddComponentParameter(18, "Typo", Typo.caption);
            builder.AddComponentParameter(19, "Color", Color.Error);
            builder.AddComponentParameter(20, "Class", "task-dependency-error");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(text => text.AddContent(22, _error)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // Parameter updates for the same task must not overwrite _selected, or a save still in
        // flight could be undone by a stale copy of the task.
        if (Task.Id == _loadedTaskId)
            return;

        _loadedTaskId = Task.Id;
        _selected = Task.DependsOn.ToHashSet();
        _error = null;
    }

    public async Task ChangeAsync(IEnumerable<System.Guid> selected)
    {
        // Materialised once so the same list is sent to the store and kept as the accepted
        // selection.
        var chosen = selected.ToList();
        try
        {
            await TaskService.SetDependenciesAsync(Task.Id, chosen);
            // Only an accepted change replaces _selected; any exception other than
            // InvalidOperationException propagates and leaves the selection untouched.
            _selected = chosen.ToHashSet();
            _error = null;
        }
        catch (InvalidOperationException e)
        {
            // Re-key the select so it is rebuilt from `_selected`, which still holds the
            // last accepted value.
            _selectVersion++;
            _error = e.Message;
        }

        // Needed because the select is only re-keyed, not re-rendered, by the failure path on its
        // own.
        StateHasChanged();
    }

    /// <summary>
    /// A dependency whose task is not in Tasks shows as an empty label rather than failing.
    /// </summary>
    private string TitleOf(System.Guid id) =>
        Tasks.FirstOrDefault(t => t.Id == id)?.Title ?? string.Empty;
}

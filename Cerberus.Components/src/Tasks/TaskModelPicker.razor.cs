using System.Threading.Tasks;
using Cerberus.Core.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mythetech.Agents.Models;

namespace Cerberus.Components.Tasks;

/// <summary>
/// The task detail's model + effort picker.
///
/// A thin editor over the shared <see cref="ModelEffortPicker"/>: it reads and writes the
/// task's pin (<see cref="CerberusTask.Model"/> / <see cref="CerberusTask.Effort"/>) instead of
/// the panel's persisted selection. The pin is loaded once per task and every change is saved
/// straight to the task store.
/// </summary>
public class TaskModelPicker : ComponentBase
{
    /// <summary>The picker's option for "no model pinned" — the task then follows the agents
    /// setting.</summary>
    public const string SettingOption = "Agents setting";

    private ModelEffortPicker? _picker;
    private AgentModel? _model;
    private AgentEffort? _effort;
    private System.Guid _loadedTaskId;

    [Inject] private ITaskService TaskService { get; set; } = null!;

    [Parameter, EditorRequired] public CerberusTask Task { get; set; } = null!;

    /// <summary>The picker key for a model — delegates to the shared
    /// <see cref="ModelEffortPicker"/> mapping.</summary>
    public static string KeyFor(AgentModel model) => ModelEffortPicker.KeyFor(model);

    /// <summary>
    /// The shared picker only reports choices; this component turns each one into a save on the
    /// task.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ModelEffortPicker>(0);
        builder.AddComponentParameter(1, "Model", _model);
        builder.AddComponentParameter(2, "ModelChanged", EventCallback.Factory.Create<AgentModel>(this, ChooseModelAsync));
        builder.AddComponentParameter(3, "Effort", _effort);
        builder.AddComponentParameter(4, "EffortChanged", EventCallback.Factory.Create<AgentEffort?>(this, ChooseEffortAsync));
        // The captured reference is what ChangeModelAsync and ChangeEffortAsync forward to, so
        // they need at least one render first.
        builder.AddComponentReferenceCapture(5, value => _picker = (ModelEffortPicker)value);
        builder.CloseComponent();
    }

    protected override void OnParametersSet()
    {
        // Loaded once per task id, so a re-render with a refreshed task object does not replace a
        // choice just made here.
        if (Task.Id == _loadedTaskId)
            return;

        _loadedTaskId = Task.Id;
        // The pinned model may be absent; null in the picker stands for following the agents
        // setting.
        _model = Task.GetPinnedModel();
        _effort = Task.Effort;
    }

    /// <summary>Apply a picker chip — a model key or <see cref="SettingOption"/>.
    /// Delegates to the shared <see cref="ModelEffortPicker.ChangeModelAsync"/>.</summary>
    public Task ChangeModelAsync(string key) => _picker!.ChangeModelAsync(key);

    /// <summary>Apply an effort label.
    /// Delegates to the shared <see cref="ModelEffortPicker.ChangeEffortAsync"/>.</summary>
    public Task ChangeEffortAsync(string effort) => _picker!.ChangeEffortAsync(effort);

    /// <summary>
    /// Model and effort are always saved together, so changing one re-sends the other's current
    /// value.
    /// </summary>
    private Task ChooseModelAsync(AgentModel model)
    {
        _model = model;
        return SaveAsync();
    }

    private Task ChooseEffortAsync(AgentEffort? effort)
    {
        _effort = effort;
        return SaveAsync();
    }

    private Task SaveAsync() => TaskService.SetModelAsync(Task.Id, _model, _effort);
}

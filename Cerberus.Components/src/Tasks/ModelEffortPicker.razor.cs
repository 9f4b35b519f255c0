/*
 * Renders two MudBlazor dropdowns side by side, one for a model and one for an effort level. Each
 * list starts with a SettingOption entry that maps to null, meaning no override. Models are
 * matched by the string from KeyFor. The model list is built by Offered from the built-in
 * catalogue, the models found by local discovery during initialization, and the bound Model if
 * nothing else carries its key. A selection is only reported through ModelChanged or
 * EffortChanged, so the parent must bind the new value back for it to show. Disposal cancels a
 * discovery call that is still running.
 */
using Cerberus.Core.ModelRoles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mythetech.Agents.ChatClients;
using Mythetech.Agents.Models;
using MudBlazor;

namespace Cerberus.Components.Tasks;

/// <summary>
/// A compact Model + Effort selector pair for stage-level overrides.
/// </summary>
public class ModelEffortPicker : ComponentBase, IDisposable
{
    /// <summary>
    /// Queried once, in OnInitializedAsync, for models available on this machine.
    /// </summary>
    [Inject] private ILocalModelDiscovery LocalModels { get; set; } = null!;

    [Parameter] public AgentModel? Model { get; set; }
    [Parameter] public EventCallback<AgentModel?> ModelChanged { get; set; }
    [Parameter] public AgentEffort? Effort { get; set; }
    [Parameter] public EventCallback<AgentEffort?> EffortChanged { get; set; }

    /// <summary>
    /// Shared select value for "no override". ModelKey and EffortKey turn null into it, and
    /// ChangeModelAsync and ChangeEffortAsync turn it back into null.
    /// </summary>
    public const string SettingOption = "Agents setting";

    private const string ScopeId = "b-88kza1z8th";

    /// <summary>
    /// Cancelled in Dispose so a pending local discovery stops once the component is gone.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Stays empty until discovery completes, so the first render lists only built-in models and
    /// the bound one.
    /// </summary>
    private IReadOnlyList<AgentModel> _local = Array.Empty<AgentModel>();

    /// <summary>
    /// The key is the chain text of a one-element chain. Two models that format to the same text
    /// cannot be told apart in the dropdown.
    /// </summary>
    public static string KeyFor(AgentModel model) => ModelChainText.Format(new[] { model });

    private string ModelKey => Model is null ? SettingOption : KeyFor(Model);
    private string EffortKey => Effort is { } effort ? EffortText.Format(effort) : SettingOption;

    /// <summary>
    /// Blazor renders once before this await finishes and again after it returns, and local models
    /// appear in that second render.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // Only cancellation is swallowed. Any other discovery exception propagates out of
            // initialization.
            _local = await LocalModels.ListAsync(_cts.Token);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// A key with no matching offered model also yields null, the same result as choosing
    /// SettingOption.
    /// </summary>
    public Task ChangeModelAsync(string key) => ModelChanged.InvokeAsync(
        key == SettingOption
            ? null
            : Offered().FirstOrDefault(model => KeyFor(model) == key));

    public Task ChangeEffortAsync(string effort) => EffortChanged.InvokeAsync(
        effort == SettingOption ? null : EffortText.Parse(effort));

    public void Dispose()
    {
        _cts.Cancel();
        _cts.Dispose();
    }

    /// <summary>
    /// Built anew on every call, so each render and each lookup sees the current _local and Model.
    /// </summary>
    private IReadOnlyList<AgentModel> Offered()
    {
        var offered = AgentModels.All.Concat(_local).ToList();
        // Keeps the bound model selectable even when it is absent from the catalogue and the local
        // list. Without it the select's Value would have no matching item.
        if (Model is { } chosen && offered.All(model => KeyFor(model) != KeyFor(chosen))) offered.Add(chosen);
        return offered;
    }

    /// <summary>
    /// Used as the select's ToStringFunc. SettingOption matches no model, so it falls through to
    /// null and displays as its own text.
    /// </summary>
    private string ModelName(string key) =>
        Offered().FirstOrDefault(model => KeyFor(model) == key) switch
        {
            null => SettingOption,
            var found => AgentModelText.WithProvider(found),
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number is fixed to its source position and repeats on every loop pass. Any
        // newly added render call needs its own unused number.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "model-effort-picker");
        builder.AddAttribute(2, ScopeId);

        builder.OpenComponent<MudSelect<string>>(3);
        builder.AddComponentParameter(4, "Label", "Model");
        builder.AddComponentParameter(5, "Dense", true);
        builder.AddComponentParameter(6, "ListClass", "pa-1");
        builder.AddComponentParameter(7, "Value", ModelKey);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeModelAsync));
        builder.AddComponentParameter(9, "ToStringFunc", new Func<string, string>(ModelName));
        builder.AddComponentParameter(10, "Class", "model-select");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<MudSelectItem<string>>(12);
            items.AddComponentParameter(13, "Value", SettingOption);
            items.AddAttribute(14, "ChildContent", (RenderFragment)(content => content.AddContent(15, SettingOption)));
            items.CloseComponent();

            foreach (var model in Offered())
            {
                items.OpenComponent<MudSelectItem<string>>(16);
                items.AddComponentParameter(17, "Value", KeyFor(model));
                items.AddAttribute(18, "ChildContent", (RenderFragment)(content => content.AddContent(19, AgentModelText.WithProvider(model))));
                // Keying items by model key lets Blazor keep item identity when local models
                // arrive and the list shifts.
                items.SetKey(KeyFor(model));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(20, "\r\n    ");

        builder.OpenComponent<MudSelect<string>>(21);
        builder.AddComponentParameter(22, "Label", "Effort");
        builder.AddComponentParameter(23, "Dense", true);
        builder.AddComponentParameter(24, "ListClass", "pa-1");
        builder.AddComponentParameter(25, "Value", EffortKey);
        builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, ChangeEffortAsync));
        builder.AddComponentParameter(27, "Class", "effort-select");
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(items =>
        {
            items.OpenComponent<MudSelectItem<string>>(29);
            items.AddComponentParameter(30, "Value", SettingOption);
            items.AddAttribute(31, "ChildContent", (RenderFragment)(content => content.AddContent(32, SettingOption)));
            items.CloseComponent();

            // One item per enum value, in declaration order. Its value and its label are the same
            // EffortText string, which ChangeEffortAsync parses back.
            foreach (var level in Enum.GetValues<AgentEffort>())
            {
                items.OpenComponent<MudSelectItem<string>>(33);
                items.AddComponentParameter(34, "Value", EffortText.Format(level));
                items.AddAttribute(35, "ChildContent", (RenderFragment)(content => content.AddContent(36, EffortText.Format(level))));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }
}

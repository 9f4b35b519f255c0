/*
 * Shows and edits an ordered chain of agent models that is kept as formatted text in one settings
 * property, which is read and written by reflection through Property on Settings. OnParametersSet
 * parses that text into the working list _models, or falls back to a default chain when it parses
 * to nothing. Every edit changes _models first and then calls SaveAsync, which formats the whole
 * list back into the property and raises OnValueChanged. A Test button runs the current chain
 * through the injected one-shot agent with a fixed prompt, then reports which model answered and
 * lists the other attempts.
 */
using Cerberus.Components.Theme;
using Cerberus.Core.Agents;
using Cerberus.Core.ModelRoles;
using Mythetech.Agents.Components.Input;
using Mythetech.Agents.Models;
using Mythetech.Agents.OneShot;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Reflection;
using MudBlazor;

namespace Cerberus.Components.ModelRoles;

public class ModelChainSettingEditor : ComponentBase
{
    [Inject]
    private IAgentOneShot OneShot { get; set; } = null!;

    [Parameter, EditorRequired]
    public SettingsBase Settings { get; set; } = null!;

    [Parameter, EditorRequired]
    public PropertyInfo Property { get; set; } = null!;

    [Parameter, EditorRequired]
    public SettingAttribute Attribute { get; set; } = null!;

    [Parameter]
    public EventCallback OnValueChanged { get; set; }

    /// <summary>
    /// Working copy of the chain in display order. This order is what SaveAsync formats and what
    /// TestAsync runs, so moving a row changes which model is tried first.
    /// </summary>
    private List<AgentModel> _models = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "model-chain-editor");

        for (var i = 0; i < _models.Count; i++)
        {
            // Each lambda in this row captures its own copy of the index. If they captured i,
            // every callback would see the value i has after the loop ends.
            var index = i;
            var model = _models[index];

            // Every row reuses the same sequence numbers and carries no key, so the render diff
            // matches rows by their position.
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "model-chain-row");

            builder.OpenComponent<MudText>(4);
            builder.AddComponentParameter(5, "Typo", Typo.body2);
            builder.AddComponentParameter(6, "Class", "model-chain-order");
            // Shows the 1-based position in the chain: index 0 displays as 1.
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, index + 1)));
            builder.CloseComponent();

            builder.OpenComponent<MtSelect<AgentModelProvider>>(9);
            builder.AddComponentParameter(10, "Value", model.Provider);
            builder.AddComponentParameter(11, "ValueChanged",
                EventCallback.Factory.Create<AgentModelProvider>(this, provider => SetProviderAsync(index, provider)));
            builder.AddComponentParameter(12, "Label", "Provider");
            builder.AddComponentParameter(13, "Class", "model-chain-provider");
            builder.AddAttribute(14, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var provider in Enum.GetValues<AgentModelProvider>())
                {
                    items.OpenComponent<MtSelectItem<AgentModelProvider>>(15);
                    items.AddComponentParameter(16, "Value", provider);
                    items.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, ProviderName(provider))));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "model-chain-model");

            // A Local model is typed as a free-text name. Any other provider gets a model picker
            // scoped to that provider.
            if (model.Provider == AgentModelProvider.Local)
            {
                builder.OpenComponent<MtTextField<string>>(21);
                builder.AddComponentParameter(22, "Value", model.Id);
                builder.AddComponentParameter(23, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, id => SetLocalIdAsync(index, id)));
                builder.AddComponentParameter(24, "Immediate", false);
                builder.AddComponentParameter(25, "Label", "Model name");
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<AgentModelSelect>(26);
                builder.AddComponentParameter(27, "Provider", model.Provider);
                builder.AddComponentParameter(28, "Value", model);
                builder.AddComponentParameter(29, "ValueChanged",
                    EventCallback.Factory.Create<AgentModel>(this, chosen => SetModelAsync(index, chosen)));
                builder.AddComponentParameter(30, "Label", "Model");
                builder.CloseComponent();
            }

            builder.CloseElement();

            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "model-chain-actions");

            builder.OpenComponent<MtIconButton>(33);
            builder.AddComponentParameter(34, "Icon", CerberusIcons.MoveUp);
            builder.AddComponentParameter(35, "Size", Size.Small);
            builder.AddComponentParameter(36, "Tooltip", "Try earlier");
            // Up is disabled on the first row and down on the last. MoveAsync also ignores moves
            // that would go out of range.
            builder.AddComponentParameter(37, "Disabled", index == 0);
            builder.AddComponentParameter(38, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(index, -1)));
            builder.CloseComponent();

            builder.OpenComponent<MtIconButton>(39);
            builder.AddComponentParameter(40, "Icon", CerberusIcons.MoveDown);
            builder.AddComponentParameter(41, "Size", Size.Small);
            builder.AddComponentParameter(42, "Tooltip", "Try later");
            builder.AddComponentParameter(43, "Disabled", index == _models.Count - 1);
            builder.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create(this, () => MoveAsync(index, 1)));
            builder.CloseComponent();

            builder.OpenComponent<MtIconButton>(45);
            builder.AddComponentParameter(46, "Icon", CerberusIcons.Delete);
            builder.AddComponentParameter(47, "Size", Size.Small);
            builder.AddComponentParameter(48, "Tooltip", "Remove");
            // Delete is disabled when one model is left, matching the guard in RemoveAsync, so the
            // chain is never empty.
            builder.AddComponentParameter(49, "Disabled", _models.Count == 1);
            builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create(this, () => RemoveAsync(index)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(51, "div");
        builder.AddAttribute(52, "class", "model-chain-buttons");

        builder.OpenComponent<MtButton>(53);
        builder.AddComponentParameter(54, "Variant", Variant.Text);
        builder.AddComponentParameter(55, "Size", Size.Small);
        builder.AddComponentParameter(56, "StartIcon", CerberusIcons.Add);
        builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddAsync));
        builder.AddAttribute(58, "ChildContent", (RenderFragment)(content => content.AddContent(59, "Add Model")));
        builder.CloseComponent();

        builder.OpenComponent<MtButton>(60);
        builder.AddComponentParameter(61, "Variant", Variant.Outlined);
        builder.AddComponentParameter(62, "Size", Size.Small);
        builder.AddComponentParameter(63, "StartIcon", CerberusIcons.TestModels);
        // Disabled while a test is running, so only one test can run at a time.
        builder.AddComponentParameter(64, "Disabled", _testing);
        builder.AddComponentParameter(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAsync));
        builder.AddAttribute(66, "ChildContent", (RenderFragment)(content => content.AddContent(67, "Test")));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "model-chain-progress");

        if (_testing)
        {
            builder.OpenComponent<MudProgressLinear>(70);
            builder.AddComponentParameter(71, "Color", Color.Primary);
            builder.AddComponentParameter(72, "Indeterminate", true);
            builder.AddComponentParameter(73, "Size", Size.Small);
            builder.CloseComponent();
        }

        builder.CloseElement();

        // The alert appears only after a test has finished and before the next edit. SaveAsync
        // clears _outcome because the result describes the old chain.
        if (_outcome is { } outcome)
        {
            builder.OpenComponent<MudAlert>(74);
            builder.AddComponentParameter(75, "Severity", outcome.Answered ? Severity.Success : Severity.Error);
            builder.AddComponentParameter(76, "Dense", true);
            builder.AddAttribute(77, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(78, outcome.Summary);

                // Adds one caption line for each attempt in the outcome's list, showing the model,
                // its provider and the message.
                foreach (var attempt in outcome.Skipped)
                {
                    content.OpenComponent<MudText>(79);
                    content.AddComponentParameter(80, "Typo", Typo.caption);
                    content.AddComponentParameter(81, "Class", "d-block");
                    content.AddAttribute(82, "ChildContent", (RenderFragment)(line => line.AddContent(83,
                        $"{attempt.Model.DisplayName} ({ProviderName(attempt.Model.Provider)}) skipped: {attempt.Message}")));
                    content.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever the parent sets parameters. Because every edit is saved at once, parsing again
    /// here picks up the saved value. If the property holds something other than a
    /// ModelChainSetting, Parse receives null.
    /// </summary>
    protected override void OnParametersSet()
    {
        var chain = ModelChainText.Parse(Property.GetValue(Settings) is ModelChainSetting setting
            ? setting.Text
            : null);

        // When the default chain is used, it is not written to the property until the first edit
        // calls SaveAsync.
        _models = chain.Count > 0 ? chain.ToList() : DefaultChain().ToList();
    }

    private IReadOnlyList<AgentModel> DefaultChain()
    {
        // Settings of type AgentSettings default to the agent chain. Any other settings type
        // defaults to the review chain.
        return Settings is AgentSettings
            ? AgentSettings.DefaultAgentChain.Models
            : ModelRoleSettings.DefaultReviewChain.Models;
    }

    public Task AddAsync()
    {
        // Appends to the end, even if the same model is already in the chain.
        _models.Add(AgentModels.ClaudeCode.Default);
        return SaveAsync();
    }

    /// <summary>
    /// Swaps the row with its neighbour: by is -1 or +1 from the buttons. For example, index 2 with
    /// by -1 swaps rows 2 and 1. A target outside the list returns without saving.
    /// </summary>
    public Task MoveAsync(int index, int by)
    {
        var target = index + by;

        if (target < 0 || target >= _models.Count)
        {
            return Task.CompletedTask;
        }

        (_models[index], _models[target]) = (_models[target], _models[index]);
        return SaveAsync();
    }

    public Task RemoveAsync(int index)
    {
        // Refuses to remove the last remaining model or an out-of-range index. Neither case saves
        // anything.
        if (_models.Count <= 1 || index < 0 || index >= _models.Count)
        {
            return Task.CompletedTask;
        }

        _models.RemoveAt(index);
        return SaveAsync();
    }

    /// <summary>
    /// The index is not range-checked here. Callers pass an index from the current rows.
    /// </summary>
    public Task SetModelAsync(int index, AgentModel model)
    {
        _models[index] = model;
        return SaveAsync();
    }

    private Task SetProviderAsync(int index, AgentModelProvider provider)
    {
        // Re-selecting the same provider is a no-op, so the model already chosen for that row is
        // kept.
        if (provider == _models[index].Provider)
        {
            return Task.CompletedTask;
        }

        // Switching to Local starts from a fixed model name that the user can then edit. Other
        // providers start from that provider's default model.
        return SetModelAsync(
            index,
            provider == AgentModelProvider.Local
                ? AgentModels.Resolve(provider, "llama3.2")
                : AgentModels.DefaultFor(provider));
    }

    private Task SetLocalIdAsync(int index, string? id)
    {
        // A blank or whitespace-only name is ignored, so the row keeps its previous model. Any
        // other name is trimmed before it is resolved.
        if (string.IsNullOrWhiteSpace(id))
        {
            return Task.CompletedTask;
        }

        return SetModelAsync(index, AgentModels.Resolve(AgentModelProvider.Local, id.Trim()));
    }

    private async Task SaveAsync()
    {
        // Any shown test result described the chain before this edit, so it is cleared.
        _outcome = null;

        // Writes a new ModelChainSetting holding the formatted text of the whole list, then lets
        // the parent react through OnValueChanged.
        Property.SetValue(Settings, new ModelChainSetting(ModelChainText.Format(_models)));
        await OnValueChanged.InvokeAsync();
    }

    // ---- The test ----

    private const string TestPrompt = "Reply with the single word OK.";

    /// <summary>
    /// True only while TestAsync is waiting on the agent. It drives the progress bar and disables
    /// the Test button.
    /// </summary>
    private bool _testing;
    /// <summary>
    /// Null until a test finishes, and reset to null by each save and by each new test.
    /// </summary>
    private TestOutcome? _outcome;

    private async Task TestAsync()
    {
        _testing = true;
        _outcome = null;

        // Renders before the await so the progress bar appears while the chain runs. The render
        // after the handler finishes comes from the EventCallback created with this component as
        // its receiver.
        StateHasChanged();

        try
        {
            // The whole chain, unflattened: the point is to see which link answers.
            var result = await OneShot.RunAsync(
                new AgentModelChain(_models.ToList()),
                new AgentOneShotRequest(TestPrompt, Timeout: TimeSpan.FromMinutes(1)));

            // The summary names the model that answered and its time to one decimal place: 3.24
            // seconds shows as 3.2s. The attempts from the result are listed with it.
            _outcome = new TestOutcome(
                true,
                $"{result.Result.Model.DisplayName} ({ProviderName(result.Result.Model.Provider)}) answered in {result.Result.Duration.TotalSeconds:0.0}s.",
                result.Attempts);
        }
        catch (AgentChainExhaustedException ex)
        {
            // Every model in the chain failed, and the attempts carried by the exception explain
            // each failure.
            _outcome = new TestOutcome(false, "No model answered.", ex.Attempts);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure is reported with no attempts. Cancellation is excluded by the
            // filter and propagates to the caller.
            _outcome = new TestOutcome(false, $"The test could not run: {ex.Message}", Array.Empty<AgentModelAttempt>());
        }
        finally
        {
            // Resets in every case, including cancellation, so the Test button is enabled again.
            _testing = false;
        }
    }

    /// <summary>
    /// Both the row and provider labels and the test messages use this provider label text.
    /// </summary>
    private static string ProviderName(AgentModelProvider provider) =>
        AgentModelText.ProviderName(provider);

    /// <summary>
    /// Answered selects a success or error alert. Skipped holds the attempts shown under the
    /// summary.
    /// </summary>
    private sealed record TestOutcome(bool Answered, string Summary, IReadOnlyList<AgentModelAttempt> Skipped);
}

/*
 * Shows a read-only panel with four provider status rows and a button that opens settings. The
 * Anthropic, OpenAI and Local rows start in the Checking state. OnInitializedAsync replaces them
 * as each probe answers. The Claude Code row is read from the shared provider state each time the
 * panel renders, and it re-renders when the CLI state raises StatusChanged. The button publishes
 * an OpenSettings message. Dispose unsubscribes from that event and cancels the token still held
 * by a pending probe.
 */
using Cerberus.Components.Dialogs;
using Cerberus.Components.Theme;
using Cerberus.Core.Agents;
using Cerberus.Core.ModelRoles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.ModelRoles;

/// <summary>
/// The provider summary for the Models settings screen: one status line per
/// access path (Claude Code, Anthropic, OpenAI, Local) and a shortcut into
/// Configure Providers, which opens the settings dialog on its Providers section.
/// Read-only and at a glance: the result of each check stays in its own row,
/// and changing anything happens on the Providers screen.
/// </summary>
public class ProviderSummary : ComponentBase, IDisposable
{
    /// <summary>
    /// Added as a valueless attribute to each plain element this class emits, so that stylesheet
    /// rules scoped by this attribute match them.
    /// </summary>
    private const string CssScope = "b-qve7x263l0";

    [Inject] private IProviderStatuses Providers { get; set; } = null!;
    [Inject] private IClaudeCliState ClaudeCli { get; set; } = null!;
    [Inject] private IMessageBus MessageBus { get; set; } = null!;

    // Every probed status starts Checking until its probe resolves. Claude Code
    // reads the shared state, so it is current from the first render without a probe.
    private readonly CancellationTokenSource _cts = new();
    private ProviderStatus _anthropic = Checking(ProviderKind.Anthropic);
    private ProviderStatus _openAi = Checking(ProviderKind.OpenAI);
    private ProviderStatus _local = Checking(ProviderKind.Local);

    /// <summary>
    /// Rebuilt on each render in a fixed order, so the Claude Code entry always reflects the shared
    /// state at that moment.
    /// </summary>
    private IEnumerable<ProviderStatus> Statuses =>
        new[] { Providers.ClaudeCode, _anthropic, _openAi, _local };

    private static ProviderStatus Checking(ProviderKind provider) =>
        new(provider, ProviderState.Checking, "Checking");

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "provider-summary");
        builder.AddAttribute(2, CssScope);
        builder.OpenComponent<MudPaper>(3);
        builder.AddComponentParameter(4, "Outlined", true);
        builder.AddComponentParameter(5, "Class", "pa-3");
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudStack>(7);
            paper.AddComponentParameter(8, "Spacing", 1);
            paper.AddComponentParameter(9, "ChildContent", (RenderFragment)BuildRows);
            paper.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Emits one row per status, then the configure button, inside the MudStack built above.
    /// </summary>
    private void BuildRows(RenderTreeBuilder rows)
    {
        foreach (var status in Statuses)
        {
            rows.OpenElement(10, "div");
            rows.AddAttribute(11, "class", "provider-summary-row");
            rows.AddAttribute(12, "data-provider", status.Provider);
            rows.AddAttribute(13, CssScope);
            // Keying by provider lets the renderer match each row to its provider across
            // re-renders instead of by position.
            rows.SetKey(status.Provider);

            rows.OpenElement(14, "span");
            rows.AddAttribute(15, "class", "provider-summary-state");
            rows.AddAttribute(16, CssScope);
            // A row still in Checking shows a spinner; any other state gets an icon and colour
            // chosen by Icon and IconColor.
            if (status.State == ProviderState.Checking)
            {
                rows.OpenComponent<MudProgressCircular>(17);
                rows.AddComponentParameter(18, "Size", Size.Small);
                rows.AddComponentParameter(19, "Indeterminate", true);
                rows.CloseComponent();
            }
            else
            {
                rows.OpenComponent<MudIcon>(20);
                rows.AddComponentParameter(21, "Icon", Icon(status.State));
                rows.AddComponentParameter(22, "Color", IconColor(status.State));
                rows.AddComponentParameter(23, "Size", Size.Small);
                rows.CloseComponent();
            }
            rows.CloseElement();

            rows.OpenComponent<MudText>(25);
            rows.AddComponentParameter(26, "Typo", Typo.body2);
            rows.AddComponentParameter(27, "Class", "provider-summary-name");
            rows.AddComponentParameter(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, status.Name)));
            rows.CloseComponent();

            rows.OpenComponent<MudText>(31);
            rows.AddComponentParameter(32, "Typo", Typo.caption);
            rows.AddComponentParameter(33, "Class", "provider-summary-detail text-truncate");
            // The full detail is passed as a title, so text clipped by text-truncate can still be
            // read on hover.
            rows.AddComponentParameter(34, "title", status.Detail);
            rows.AddComponentParameter(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, status.Detail)));
            rows.CloseComponent();

            rows.CloseElement();
        }

        rows.OpenElement(37, "div");
        rows.AddAttribute(38, "class", "d-flex justify-end");
        rows.AddAttribute(39, CssScope);
        rows.OpenComponent<MtButton>(40);
        rows.AddComponentParameter(41, "Class", "provider-summary-configure");
        rows.AddComponentParameter(42, "Variant", Variant.Text);
        rows.AddComponentParameter(43, "Size", Size.Small);
        rows.AddComponentParameter(44, "Color", Color.Primary);
        rows.AddComponentParameter(45, "StartIcon", CerberusIcons.Settings);
        // Passing this as the receiver makes the component re-render once ConfigureAsync's task
        // completes.
        rows.AddComponentParameter(46, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfigureAsync));
        rows.AddComponentParameter(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, "Configure...")));
        rows.CloseComponent();
        rows.CloseElement();
    }

    /// <summary>
    /// The two API-key checks run one after the other, and StateHasChanged shows both results
    /// before the slower local check begins. The framework renders again when this method returns,
    /// which shows the local result.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Subscribing before any await means a CLI change during the probes still triggers a
        // re-render.
        ClaudeCli.StatusChanged += OnCliStatusChanged;
        var token = _cts.Token;

        _anthropic = await Providers.GetApiKeyStatusAsync(ApiKeyProvider.Anthropic, token);
        _openAi = await Providers.GetApiKeyStatusAsync(ApiKeyProvider.OpenAI, token);
        StateHasChanged();

        try
        {
            // If Dispose cancels the token while this call is waiting, the cancellation is caught
            // below and _local stays Checking.
            _local = await Providers.GetLocalStatusAsync(token);
        }
        catch (OperationCanceledException)
        {
            // The component left the page before the local check answered.
        }
    }

    /// <summary>
    /// The event can be raised off the renderer's context, so InvokeAsync moves StateHasChanged
    /// onto it.
    /// </summary>
    private Task OnCliStatusChanged() => InvokeAsync(StateHasChanged);

    // The settings dialog opens on the Providers section, whichever screen is
    // behind it; the dialog is shown through a message-bus publish.
    private Task ConfigureAsync() => MessageBus.PublishAsync(OpenSettings.At("Providers"));

    /// <summary>
    /// Ready and Unavailable have their own icons; every other state falls to CheckNotRun. Checking
    /// never reaches here because BuildRows draws a spinner for it.
    /// </summary>
    private static string Icon(ProviderState state) => state switch
    {
        ProviderState.Ready => CerberusIcons.Success,
        ProviderState.Unavailable => CerberusIcons.Warning,
        _ => CerberusIcons.CheckNotRun,
    };

    private static Color IconColor(ProviderState state) => state switch
    {
        ProviderState.Ready => Color.Success,
        ProviderState.Unavailable => Color.Warning,
        _ => Color.Default,
    };

    /// <summary>
    /// Unsubscribing stops the shared CLI state from calling into a disposed component. Cancelling
    /// before disposing the source ends any probe still awaiting the token.
    /// </summary>
    public void Dispose()
    {
        ClaudeCli.StatusChanged -= OnCliStatusChanged;
        _cts.Cancel();
        _cts.Dispose();
    }
}

/*
 * Shows the result of probing the local model server in an alert, next to a button that probes
 * again. A probe starts when the component initializes and again on each button press. Each probe
 * first sets the status to null. That puts the alert back to "Checking" in warning colour and
 * disables the button until a result arrives. One cancellation source covers the component's whole
 * life: Dispose cancels it so a pending probe can end, and CheckAsync swallows the resulting
 * cancellation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Cerberus.Components.Theme;
using Cerberus.Core.ModelRoles;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Components.ModelRoles;

/// <summary>
/// Status display and re-probe action for the local model server. Owns the probe cancellation
/// source and its disposal.
/// </summary>
public class LocalServerStatusSettingEditor : ComponentBase, IDisposable
{
    [Inject] private IProviderStatuses Providers { get; set; } = default!;

    [Parameter, EditorRequired] public SettingsBase Settings { get; set; } = default!;
    [Parameter, EditorRequired] public System.Reflection.PropertyInfo Property { get; set; } = default!;
    [Parameter, EditorRequired] public SettingAttribute Attribute { get; set; } = default!;
    [Parameter] public EventCallback OnValueChanged { get; set; }

    /// <summary>
    /// Shared by every probe and cancelled only in Dispose; starting a new probe does not cancel an
    /// earlier one.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Null means no result yet or a probe in progress; it drives the Checking text, the warning
    /// severity and the disabled button.
    /// </summary>
    private ProviderStatus? _status;

    /// <summary>
    /// Every state other than Ready, including no status yet, is shown as a warning.
    /// </summary>
    private Severity Severity => _status?.State == ProviderState.Ready ? Severity.Success : Severity.Warning;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "d-flex align-center gap-2");

        builder.OpenComponent<MudAlert>(2);
        builder.AddComponentParameter(3, "Severity", Severity);
        builder.AddComponentParameter(4, "Dense", true);
        builder.AddComponentParameter(5, "Class", "flex-grow-1");
        // With no status the alert text is "Checking".
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(alert => alert.AddContent(7, _status?.Detail ?? "Checking")));
        builder.CloseComponent();

        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenComponent<MtButton>(9);
        builder.AddComponentParameter(10, "Class", "local-server-recheck");
        builder.AddComponentParameter(11, "Variant", Variant.Text);
        builder.AddComponentParameter(12, "Size", Size.Small);
        builder.AddComponentParameter(13, "StartIcon", CerberusIcons.Refresh);
        // Disabled while the status is null, before the first result and during each re-probe, so
        // presses cannot stack up probes.
        builder.AddComponentParameter(14, "Disabled", _status == null);
        builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckAsync));
        builder.AddAttribute(16, "ChildContent", (RenderFragment)(label => label.AddContent(17, "Check again")));
        builder.CloseComponent();

        builder.CloseElement();
    }

    protected override Task OnInitializedAsync() => CheckAsync();

    private async Task CheckAsync()
    {
        var token = _cts.Token;
        // Cleared before the await, so the render that happens while the probe is pending shows
        // Checking and disables the button.
        _status = null;
        try
        {
            // Assigned only if the probe completes; on cancellation the status stays null.
            _status = await Providers.GetLocalStatusAsync(token);
        }
        catch (OperationCanceledException)
        {
            // Disposed during a probe; the component is gone.
        }
    }

    public void Dispose()
    {
        // Cancel comes before Dispose so a probe that observes the token ends with
        // OperationCanceledException, which CheckAsync catches.
        _cts.Cancel();
        _cts.Dispose();
    }
}

/*
 * Renders a dialog where the user pastes a license key and activates it through the license
 * service. The key lives in a field fed by the text field. The Activate button stays disabled
 * while the key is blank or an activation is running, and shows a spinner during that time. A
 * valid result publishes a success notification and closes the dialog with an Ok result. Any other
 * status shows an error alert and keeps the dialog open. An exception is logged and replaced by a
 * fixed message.
 */
using Cerberus.Core.Licensing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Licensing;

public class LicenseKeyDialog : ComponentBase
{
    /// <summary>
    /// Last fallback when a key is refused and neither the product check nor the service result
    /// supplies text.
    /// </summary>
    private const string Unreadable = "This license key could not be validated.";
    /// <summary>
    /// Shown when activation throws, in place of the exception text.
    /// </summary>
    private const string NotSaved = "The license key could not be saved. Try again.";

    private string _key = string.Empty;
    /// <summary>
    /// Null hides the alert; any other value renders as an error alert under the key field.
    /// </summary>
    private string? _error;
    /// <summary>
    /// Blocks overlapping activations and drives the Activate button's Disabled state and spinner.
    /// </summary>
    private bool _activating;

    /// <summary>
    /// Cascaded by the MudBlazor dialog host; used to close or cancel this dialog.
    /// </summary>
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    [Inject]
    private ILicenseService License { get; set; } = default!;

    [Inject]
    private IMessageBus MessageBus { get; set; } = default!;

    [Inject]
    private ILogger<LicenseKeyDialog> Logger { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(5);
                stack.AddComponentParameter(6, "Typo", Typo.body2);
                stack.AddComponentParameter(7, "Class", "mud-text-secondary");
                stack.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
                    text.AddMarkupContent(9, "Paste the license key issued to your email address.")));
                stack.CloseComponent();

                stack.OpenComponent<MtTextField<string>>(11);
                stack.AddComponentParameter(12, "Label", "License Key");
                stack.AddComponentParameter(13, "Placeholder", "CERBERUS-1-...");
                stack.AddComponentParameter(14, "Value", _key);
                // The callback targets this component, so each change re-renders it and
                // re-evaluates the Activate button's Disabled state.
                stack.AddComponentParameter(15, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _key = value));
                stack.CloseComponent();

                if (_error != null)
                {
                    stack.OpenComponent<MudAlert>(16);
                    stack.AddComponentParameter(17, "Severity", Severity.Error);
                    stack.AddComponentParameter(18, "Dense", true);
                    stack.AddAttribute(19, "ChildContent", (RenderFragment)(alert => alert.AddContent(20, _error)));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(21, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MtButton>(22);
            actions.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddComponentParameter(24, "Variant", Variant.Text);
            actions.AddAttribute(25, "ChildContent", (RenderFragment)(text => text.AddContent(26, "Cancel")));
            actions.CloseComponent();

            actions.OpenComponent<MtButton>(28);
            actions.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ActivateAsync));
            actions.AddComponentParameter(30, "Class", "license-key-activate");
            actions.AddComponentParameter(31, "Color", Color.Primary);
            actions.AddComponentParameter(32, "Variant", Variant.Filled);
            // Whitespace counts as blank: a key of "   " keeps the button disabled.
            actions.AddComponentParameter(33, "Disabled", _activating || string.IsNullOrWhiteSpace(_key));
            actions.AddAttribute(34, "ChildContent", (RenderFragment)(button =>
            {
                if (_activating)
                {
                    button.OpenComponent<MudProgressCircular>(35);
                    button.AddComponentParameter(36, "Size", Size.Small);
                    button.AddComponentParameter(37, "Indeterminate", true);
                    button.AddComponentParameter(38, "Class", "mr-2");
                    button.CloseComponent();
                }

                button.AddMarkupContent(39, "Activate");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    private async Task ActivateAsync()
    {
        // Catches a second click that arrives before the re-render has disabled the button.
        if (_activating)
        {
            return;
        }

        _activating = true;
        // Clears the previous error so a retry starts without the old alert.
        _error = null;

        try
        {
            // While this await is pending, Blazor renders the component, which shows the spinner
            // and the disabled button.
            var result = await License.ActivateAsync(_key);

            if (result.Status == Mythetech.Platform.Sdk.Licensing.LicenseStatus.Valid)
            {
                await MessageBus.PublishAsync(new AddNotification("License activated", Severity.Success));
                MudDialog?.Close(DialogResult.Ok(true));
            }
            else
            {
                // The first non-null text wins: the product-mismatch message, then the service's
                // own message, then Unreadable.
                _error = LicenseKeyRefusal.ForAnotherProduct(_key, CerberusLicense.Product) ?? result.Message ?? Unreadable;
            }
        }
        catch (Exception exception)
        {
            // Full details go to the log; the user sees only the NotSaved text.
            Logger.LogError(exception, "The license key could not be saved");
            _error = NotSaved;
        }
        finally
        {
            // Reset in finally so the button re-enables after success, refusal or exception; the
            // component renders again when the handler completes.
            _activating = false;
        }
    }
}

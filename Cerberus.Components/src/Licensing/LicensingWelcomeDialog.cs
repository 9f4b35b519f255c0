/*
 * Dialog that explains the license terms and records the user's acceptance. The action buttons
 * stay disabled until the agreement checkbox is ticked. Each button then calls AcceptAsync, which
 * saves acceptance through the license service. If the save fails, it logs the error and shows an
 * alert instead of closing. Community-tier users get a second button that, after a successful
 * save, closes the dialog and publishes a request to open the license key dialog.
 */
using Cerberus.Components.Licensing.Commands;
using Cerberus.Components.Theme;
using Cerberus.Core.Licensing;
using Mythetech.Framework.Components.Links;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Platform.Sdk.Licensing;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cerberus.Components.Licensing;

public class LicensingWelcomeDialog : ComponentBase
{
    /// <summary>
    /// Text shown in the error alert; the exception details go only to the log.
    /// </summary>
    private const string NotSaved = "Your choice could not be saved. Try again.";

    /// <summary>
    /// Cascaded by MudBlazor when the component is shown as a dialog; when it is null, the
    /// null-conditional Close calls do nothing.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    [Inject] private ILicenseService License { get; set; } = null!;

    [Inject] private IMessageBus MessageBus { get; set; } = null!;

    [Inject] private IOptions<LicensingOptions> Options { get; set; } = null!;

    [Inject] private ILogger<LicensingWelcomeDialog> Logger { get; set; } = null!;

    /// <summary>
    /// Mirrors the checkbox and gates every action button through its Disabled parameter; it starts
    /// false, so no button works until the box is ticked.
    /// </summary>
    private bool _agreed;
    /// <summary>
    /// Text for the error alert; null means no alert is rendered.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Closes only after the acceptance was saved; on failure the dialog stays open with the alert,
    /// and the user can press the button again.
    /// </summary>
    private async Task ContinueAsync()
    {
        if (await AcceptAsync())
        {
            MudDialog?.Close(DialogResult.Ok(true));
        }
    }

    /// <summary>
    /// The welcome dialog closes first, and then the key dialog is requested on the message bus; if
    /// saving fails, neither happens.
    /// </summary>
    private async Task EnterKeyAsync()
    {
        if (!await AcceptAsync())
        {
            return;
        }

        MudDialog?.Close(DialogResult.Ok(true));
        await MessageBus.PublishAsync(new OpenLicenseKeyDialog());
    }

    /// <summary>
    /// Returns true only when AcceptTermsAsync completes. Any exception is caught, logged and
    /// turned into false with _error set, so callers never see it. Clearing _error at the start
    /// removes an earlier alert as soon as a new attempt begins.
    /// </summary>
    private async Task<bool> AcceptAsync()
    {
        _error = null;
        try
        {
            await License.AcceptTermsAsync();
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError(e, "The accepted terms could not be saved");
            _error = NotSaved;
            return false;
        }
    }

    /// <summary>
    /// Each integer passed to the builder is a Blazor sequence number that the renderer uses to
    /// diff renders, so keep them literal, unique and increasing in source order when editing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<MudBlazor.MudDialog>(0);
        __builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MudText>(5);
                stack.AddComponentParameter(6, "Typo", Typo.body1);
                stack.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8,
                    "Cerberus is free for non-commercial use: learning, personal projects, and " +
                    "open source work you are not paid for. Commercial use requires a Commercial " +
                    "license.")));
                stack.CloseComponent();

                // Dense and read-only, so the three items serve as an icon-labelled summary rather
                // than selectable entries.
                stack.OpenComponent<MudList<string>>(9);
                stack.AddComponentParameter(10, "Dense", true);
                stack.AddComponentParameter(11, "ReadOnly", true);
                stack.AddAttribute(12, "ChildContent", (RenderFragment)(list =>
                {
                    list.OpenComponent<MudListItem<string>>(13);
                    list.AddComponentParameter(14, "Icon", CerberusIcons.Agent);
                    // The agent limit wording comes from LicenseTerms rather than a literal here.
                    list.AddAttribute(15, "ChildContent", (RenderFragment)(item => item.AddContent(16, LicenseTerms.AgentLimit)));
                    list.CloseComponent();

                    list.OpenComponent<MudListItem<string>>(17);
                    list.AddComponentParameter(18, "Icon", CerberusIcons.Info);
                    list.AddAttribute(19, "ChildContent", (RenderFragment)(item => item.AddContent(20,
                        "The Community license sends usage diagnostics (logs and agent turn " +
                        "timings), crash reports and error reports to Aldania. This cannot " +
                        "be turned off. A Commercial license sends none unless you turn them " +
                        "on.")));
                    list.CloseComponent();

                    list.OpenComponent<MudListItem<string>>(21);
                    list.AddComponentParameter(22, "Icon", CerberusIcons.Lock);
                    list.AddAttribute(23, "ChildContent", (RenderFragment)(item => item.AddContent(24,
                        "Prompts and responses are never sent.")));
                    list.CloseComponent();
                }));
                stack.CloseComponent();

                stack.OpenComponent<MudStack>(25);
                stack.AddComponentParameter(26, "Row", true);
                stack.AddComponentParameter(27, "AlignItems", (AlignItems?)AlignItems.Center);
                stack.AddComponentParameter(28, "Spacing", 1);
                stack.AddAttribute(29, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenComponent<MudCheckBox<bool>>(30);
                    row.AddComponentParameter(31, "Color", Color.Primary);
                    row.AddComponentParameter(32, "Value", _agreed);
                    // The callback is created with this component as receiver, so Blazor
                    // re-renders after it runs, and the buttons' Disabled values are recomputed
                    // from the new _agreed.
                    row.AddComponentParameter(33, "ValueChanged",
                        EventCallback.Factory.Create<bool>(this, value => _agreed = value));
                    row.CloseComponent();

                    row.OpenComponent<MudText>(34);
                    row.AddComponentParameter(35, "Typo", Typo.body2);
                    row.AddAttribute(36, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddMarkupContent(37, "I agree to the ");
                        text.OpenComponent<ExternalLink>(38);
                        // The link target is read from the configured LicensingOptions on each
                        // render.
                        text.AddComponentParameter(39, "Link", Options.Value.TermsUrl);
                        text.AddComponentParameter(40, "Color", Color.Primary);
                        text.AddAttribute(41, "ChildContent", (RenderFragment)(link => link.AddContent(42, "Terms of Service")));
                        text.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                stack.CloseComponent();

                // Shown only after a failed save; AcceptAsync clears _error at the start of the
                // next attempt.
                if (_error != null)
                {
                    stack.OpenComponent<MudAlert>(43);
                    stack.AddComponentParameter(44, "Severity", MudBlazor.Severity.Error);
                    stack.AddComponentParameter(45, "Dense", true);
                    stack.AddAttribute(46, "ChildContent", (RenderFragment)(alert => alert.AddContent(47, _error)));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));
        // The tier is read while rendering, so the set of buttons matches the tier at the latest
        // render.
        __builder.AddAttribute(48, "DialogActions", (RenderFragment)(actions =>
        {
            // Community users (no key) get two choices: enter a key, or continue on the Community
            // license. Any other tier only gets a plain Continue.
            if (License.Current.Tier == LicenseTier.Community)
            {
                // Both Community buttons require the checkbox and both save acceptance first; only
                // this one goes on to request the key dialog.
                actions.OpenComponent<MtButton>(49);
                actions.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, EnterKeyAsync));
                actions.AddComponentParameter(51, "Class", "license-welcome-key");
                actions.AddComponentParameter(52, "Variant", Variant.Text);
                actions.AddComponentParameter(53, "Disabled", !_agreed);
                actions.AddAttribute(54, "ChildContent", (RenderFragment)(button => button.AddContent(55, "I Have a License Key")));
                actions.CloseComponent();

                // The spacer takes up the free space in the action row, so the continue button
                // sits apart from the key button.
                actions.OpenComponent<MudSpacer>(56);
                actions.CloseComponent();

                // This button has the same class and handler as the Continue button in the other
                // branch, so styling or selectors aimed at it match for every tier.
                actions.OpenComponent<MtButton>(57);
                actions.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueAsync));
                actions.AddComponentParameter(59, "Class", "license-welcome-continue");
                actions.AddComponentParameter(60, "Color", Color.Primary);
                actions.AddComponentParameter(61, "Variant", Variant.Filled);
                actions.AddComponentParameter(62, "Disabled", !_agreed);
                actions.AddAttribute(63, "ChildContent", (RenderFragment)(button => button.AddContent(64, "Continue with Community License")));
                actions.CloseComponent();
            }
            else
            {
                // Without a button before it, the spacer pushes the lone Continue button to the
                // end of the row.
                actions.OpenComponent<MudSpacer>(65);
                actions.CloseComponent();

                actions.OpenComponent<MtButton>(66);
                actions.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueAsync));
                actions.AddComponentParameter(68, "Class", "license-welcome-continue");
                actions.AddComponentParameter(69, "Color", Color.Primary);
                actions.AddComponentParameter(70, "Variant", Variant.Filled);
                actions.AddComponentParameter(71, "Disabled", !_agreed);
                actions.AddAttribute(72, "ChildContent", (RenderFragment)(button => button.AddContent(73, "Continue")));
                actions.CloseComponent();
            }
        }));
        __builder.CloseComponent();
    }
}

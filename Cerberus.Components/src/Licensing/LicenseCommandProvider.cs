/*
 * Listens on the message bus and turns three messages into UI: a request opens the license key
 * dialog, an announcement becomes a warning notification, and a license change may open the
 * welcome dialog for accepting terms. The welcome dialog is also tried once after the first
 * render. It therefore appears at startup, or on a later license change once terms become due,
 * whichever comes first. A per-instance flag keeps it to at most one showing in this component's
 * lifetime.
 */
using Cerberus.Components.Licensing.Commands;
using Cerberus.Core.Licensing;
using Cerberus.Core.Licensing.Events;
using Cerberus.Core.Settings;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using MudBlazor;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus.Components.Licensing;

public class LicenseCommandProvider : ComponentConsumer<OpenLicenseKeyDialog, LicenseAnnouncementEvent, LicenseChangedEvent>
{
    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    [Inject]
    private ILicenseService License { get; set; } = default!;

    [Inject]
    private ISettingsProvider SettingsProvider { get; set; } = default!;

    [Inject]
    private IOptions<LicensingOptions> Licensing { get; set; } = default!;

    [Inject]
    private ISmokeTestContext SmokeTest { get; set; } = default!;

    /// <summary>
    /// True only when licensing is enabled, no smoke test is running, the current license has
    /// resolved, and the saved license settings still need acceptance; the settings are read again
    /// on each evaluation.
    /// </summary>
    private bool TermsAreDue => Licensing.Value.Enabled
                                && !SmokeTest.IsEnabled
                                && License.Current.IsResolved
                                && LicenseTerms.NeedsAcceptance(SettingsProvider.GetSettings<LicenseSettings>());

    /// <summary>
    /// Set when the welcome dialog is shown and never cleared, so later license changes do not
    /// reopen it.
    /// </summary>
    private bool _termsShown;

    /// <summary>
    /// Only the first render attempts the prompt; later renders return a completed task.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        return firstRender ? AskForTermsAsync() : Task.CompletedTask;
    }

    protected override Task Consume(OpenLicenseKeyDialog message, CancellationToken cancellationToken)
    {
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Small,
            FullWidth = true,
            CloseOnEscapeKey = true,
            CloseButton = true
        };

        // Escape and the close button can both dismiss this dialog, unlike the welcome dialog.
        return DialogService.ShowAsync<LicenseKeyDialog>("Enter License Key", options);
    }

    protected override Task Consume(LicenseAnnouncementEvent message, CancellationToken cancellationToken)
    {
        return MessageBus.PublishAsync(new AddNotification(message.Text, Severity.Warning));
    }

    /// <summary>
    /// A change can resolve the license, making terms due when they were not at first render.
    /// </summary>
    protected override Task Consume(LicenseChangedEvent message, CancellationToken cancellationToken)
    {
        return AskForTermsAsync();
    }

    private Task AskForTermsAsync()
    {
        if (_termsShown || !TermsAreDue)
        {
            return Task.CompletedTask;
        }

        // Set before showing, so a second call arriving while this dialog opens returns early.
        _termsShown = true;

        // Escape, backdrop click, close button and navigation are all disabled, so the dialog must
        // be closed from its own content.
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Small,
            FullWidth = true,
            CloseOnEscapeKey = false,
            BackdropClick = false,
            CloseButton = false,
            CloseOnNavigation = false
        };

        return DialogService.ShowAsync<LicensingWelcomeDialog>("Welcome to Cerberus", options);
    }
}

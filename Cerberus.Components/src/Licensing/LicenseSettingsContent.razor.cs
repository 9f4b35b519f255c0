using Cerberus.Components.Licensing.Commands;
using Cerberus.Components.Theme;
using Cerberus.Core.Licensing;
using Cerberus.Core.Licensing.Events;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Options;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Switch;
using Mythetech.Framework.Infrastructure;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Components.Licensing;

/// <summary>
/// The body of the Settings, Licensing tab. Rebuilds from the license state the same way rather
/// than being read as a one-off on open: the dialog stays open while the user goes to purchase a
/// license and comes back, and it has to reflect what happened while it was open. Descends from
/// <see cref="ComponentConsumer{TMessage}"/> for that.
/// </summary>
public partial class LicenseSettingsContent : ComponentConsumer<LicenseChangedEvent>
{
    [Inject]
    private ILicenseService License { get; set; } = null!;

    [Inject]
    private ILinkOpenService LinkService { get; set; } = null!;

    [Inject]
    private IOptions<LicensingOptions> Options { get; set; } = null!;

    [Inject]
    private TimeProvider Clock { get; set; } = null!;

    /// <summary>
    /// Read through on every access, never cached, so a render always sees the latest snapshot.
    /// </summary>
    private LicenseSnapshot Current => License.Current;

    /// <summary>Whether the paid period has ended but Cerberus is still working in it.</summary>
    private bool InGrace => Current.Result.Standing == LicenseStanding.InGrace;

    /// <summary>Whether a commercial license has been held and then lost, which is when the replace path is offered.</summary>
    private bool HadLicense => Current.Notice.Kind is LicenseNoticeKind.SubscriptionEnded or LicenseNoticeKind.Entitlement;

    /// <summary>
    /// Whether a stored commercial license is running while the renewal is being confirmed for the
    /// first time, so Cerberus does not yet know what it is. Shown as checking rather than as an
    /// unlicensed user, since the difference matters while this holder is offline.
    /// </summary>
    private bool AwaitingRenewalCheck =>
        Current.Result.Status == LicenseStatus.NeverConfirmed && Current.Notice.Kind == LicenseNoticeKind.None;

    /// <summary>
    /// The status line under which the tier sits, stating when the paid period ends and what it
    /// means. Null when there is nothing to say, which is the perpetual, current-version licensee.
    /// </summary>
    private string? StandingDetail =>
        Current.Result.Standing switch
        {
            LicenseStanding.InGrace when Current.Result.SubscriptionEnd is { } end =>
                $"Renewal pending. The paid period ended on {Day(end)} and Cerberus keeps checking for the renewed license.{GraceLeft}",
            LicenseStanding.PerpetualOutdated when Current.Result.SubscriptionEnd is { } end =>
                $"Subscription ended on {Day(end)}. This version stays licensed.",
            LicenseStanding.Active when Current.Result.SubscriptionEnd is { } end =>
                $"Current period ends on {Day(end)}",
            _ => null,
        };

    private string GraceLeft
    {
        get
        {
            var days = Current.Notice.DaysLeft(Clock.GetUtcNow().UtcDateTime);
            // A zero count drops the suffix entirely rather than showing "0 days left", so the
            // last day of grace reads as just the pending message. Negative counts fall to the
            // default arm and would print as-is.
            return days switch
            {
                0 => string.Empty,
                1 => " 1 day left.",
                _ => $" {days} days left."
            };
        }
    }

    /// <summary>
    /// Invariant culture keeps the month name and order fixed regardless of the user's locale, e.g.
    /// "Mar 4, 2025".
    /// </summary>
    private static string Day(DateTime utc) => utc.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Every license change, from this dialog or elsewhere, re-renders the whole panel; all
    /// displayed state is read live from License.Current, so no fields need copying from the
    /// message.
    /// </summary>
    protected override Task Consume(LicenseChangedEvent message, CancellationToken cancellationToken)
    {
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The key dialog is opened through the message bus rather than directly, so this panel holds
    /// no reference to it.
    /// </summary>
    private Task EnterKeyAsync() => MessageBus.PublishAsync(new OpenLicenseKeyDialog());

    /// <summary>
    /// Used both for renewing while in grace and for managing an ended subscription.
    /// </summary>
    private Task ManageSubscriptionAsync() => LinkService.OpenLinkAsync(Options.Value.ManageSubscriptionUrl);

    /// <summary>
    /// The inline switches persist the choice as they are toggled and read it back from the license
    /// state, so there is no separate save step.
    /// </summary>
    private Task SetUsageTelemetryAsync(bool enabled) => License.SetUsageTelemetryAsync(enabled);

    /// <summary>
    /// Each switch calls the service with the new value; the switch reflects it only after the
    /// snapshot changes and a re-render follows.
    /// </summary>
    private Task SetCrashReportingAsync(bool enabled) => License.SetCrashReportingAsync(enabled);

    private Task SetErrorReportingAsync(bool enabled) => License.SetErrorReportingAsync(enabled);
}

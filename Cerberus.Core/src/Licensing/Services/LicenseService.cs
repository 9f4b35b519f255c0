using System;
using System.Threading;
using System.Threading.Tasks;
using Cerberus.Core.Agents.Events;
using Cerberus.Core.Licensing.Events;
using Cerberus.Core.Settings;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Platform.Sdk.Licensing;

namespace Cerberus.Core.Licensing.Services;

/// <summary>
/// The runtime license state. Validates key tokens locally, persists the acceptance, email, key, and diagnostic choices,
/// and announces changes so the copy and the ungated settings reload.
/// </summary>
internal sealed class LicenseService : ILicenseService
{
    // Shown when the Platform reports the key as revoked. Synthesised here rather than delivered by the Platform.
    private const string RevokedMessage = "This license is no longer active.";

    private readonly ILicenseKeyValidator _validator;
    private readonly ILicenseRefreshService _refreshService;
    private readonly ISettingsProvider _settingsProvider;
    private readonly LicenseProduct _product;
    private readonly IMessageBus _bus;
    private readonly ILogger<LicenseService> _logger;
    /// <summary>
    /// Serialises every change to the held state and its write to settings. Calls to the Platform
    /// are made outside it, so a slow answer never holds up other changes.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    private bool _loaded;
    private string? _key;
    private string? _email;
    private DiagnosticsChoices _choices = DiagnosticsChoices.AllOff;
    private bool _termsAccepted;
    private LicenseValidationResult _result = new(LicenseStatus.Invalid);

    /// <summary>Set while a stored key past its grace period waits for the Platform's first answer; its notice is held back until then.</summary>
    private bool _awaitingFirstRefresh;
    private bool _revoked;

    /// <summary>The advisory last shown, so a refresh repeating one already dealt with is told apart from a new one.</summary>
    private string? _announcedNotice;

    public LicenseService(
        ILicenseKeyValidator validator,
        ILicenseRefreshService refreshService,
        ISettingsProvider settingsProvider,
        LicenseProduct product,
        IMessageBus bus,
        ILogger<LicenseService> logger)
    {
        _validator = validator;
        _refreshService = refreshService;
        _settingsProvider = settingsProvider;
        _product = product;
        _bus = bus;
        _logger = logger;
    }

    /// <inheritdoc />
    public LicenseSnapshot Current { get; private set; } = LicenseSnapshot.Unresolved;

    /// <inheritdoc />
    public LicenseValidationResult ApplyStoredLicense()
    {
        // Always reads the settings again, unlike EnsureLoaded, so a startup call picks up
        // whatever the file holds now. This runs without the gate.
        Load();
        var result = _validator.Validate(_key);
        // A key past its grace period may yet be renewed by the Platform, so its notice waits for the first refresh.
        _awaitingFirstRefresh = result.Status == LicenseStatus.GraceExpired;
        UpdateState(result);
        return result;
    }

    /// <inheritdoc />
    public async Task AcceptTermsAsync()
    {
        await _gate.WaitAsync();
        try
        {
            EnsureLoaded();
            var settings = RequireSettings();
            settings.AcceptedTermsVersion = 2;
            settings.TermsAcceptedDate = DateTime.UtcNow;
            _termsAccepted = true;
            await PersistAsync(settings);
            // Publishes the unchanged result because AnnounceAsync holds every notice back until
            // the terms are accepted. A pending notice is shown now.
            await PublishAsync(_result);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<LicenseValidationResult> ActivateAsync(string key, string? email = null, CancellationToken ct = default)
    {
        // Whitespace and surrounding blanks are stripped, so a blank key reaches the validator as
        // null.
        var candidate = Normalize(key);
        var result = _validator.Validate(candidate);

        // A key that is missing, or neither valid nor merely past its grace period, is reported and not stored.
        if (candidate == null || result.Status is not (LicenseStatus.Valid or LicenseStatus.GraceExpired))
        {
            return result;
        }

        // Without an address given, take the owner's address from the Platform's answer. A key whose owner the Platform does
        // not name keeps whatever address was already there.
        var issuedTo = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        if (issuedTo == null)
        {
            var refresh = await AskPlatformAsync(candidate, ct);
            // A key the Platform has revoked is refused here and never stored. Nothing held
            // changes.
            if (refresh?.Status == "no_token")
            {
                return new LicenseValidationResult(LicenseStatus.Invalid, RevokedMessage);
            }

            // A renewed token offered by the Platform replaces the one given.
            if (RenewedKey(refresh) is { } renewed)
            {
                candidate = renewed;
                result = _validator.Validate(renewed);
            }

            issuedTo = EmailOf(refresh);
        }

        // A key past its grace period got through the first check only so the Platform could renew
        // it. Only a key that is now Valid is stored.
        if (result.Status != LicenseStatus.Valid)
        {
            return result;
        }

        // Cancelling while waiting for the gate leaves nothing written.
        await _gate.WaitAsync(ct);
        try
        {
            EnsureLoaded();
            var settings = RequireSettings();
            _key = candidate;
            // With no address given or returned, the address already held is kept.
            _email = issuedTo ?? _email;
            _awaitingFirstRefresh = false;
            _revoked = false;
            await PersistAsync(settings);
            await PublishAsync(result);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task ClearAsync()
    {
        await _gate.WaitAsync();
        try
        {
            EnsureLoaded();
            var settings = RequireSettings();
            _key = null;
            _email = null;
            _awaitingFirstRefresh = false;
            await PersistAsync(settings);
            // Reports the result for having no key, with the notice that result carries.
            await PublishAsync(_validator.Validate(null));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public Task SetUsageTelemetryAsync(bool enabled) => SetChoicesAsync(choices => choices with { UsageTelemetry = enabled });

    /// <inheritdoc />
    public Task SetCrashReportingAsync(bool enabled) => SetChoicesAsync(choices => choices with { CrashReporting = enabled });

    /// <inheritdoc />
    public Task SetErrorReportingAsync(bool enabled) => SetChoicesAsync(choices => choices with { ErrorReporting = enabled });

    private async Task SetChoicesAsync(Func<DiagnosticsChoices, DiagnosticsChoices> change)
    {
        await _gate.WaitAsync();
        try
        {
            EnsureLoaded();
            var settings = RequireSettings();
            _choices = change(_choices);
            await PersistAsync(settings);
            // Only the snapshot is rebuilt. No announcement or agent-limit event follows, because
            // a diagnostics choice changes neither.
            UpdateState(_result);
            await _bus.PublishAsync(new LicenseChangedEvent());
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    /// <remarks>
    /// The request is made without the gate, in line with <see cref="ActivateAsync"/>: a slow Platform must not hold up the
    /// other experience. What the answer may change is committed under the gate, and only if the key it was asked about is still
    /// the one held; otherwise the current result is returned and nothing is written, since the settings have moved on.
    /// </remarks>
    public async Task<LicenseValidationResult> RefreshAsync(CancellationToken ct = default)
    {
        // The key is read off the gate and compared again under it once the answer is back.
        EnsureLoaded();
        var asked = _key;

        // Nothing to ask about without a key.
        if (asked == null)
        {
            return _validator.Validate(null);
        }

        var response = await AskPlatformAsync(asked, ct);

        await _gate.WaitAsync(ct);
        try
        {
            // Another activation or removal moved the state on while this answer was under way; what was asked about is no
            // longer what is held, so the answer does not apply.
            if (_key != asked)
            {
                // Returns the last result without persisting or publishing anything.
                return _result;
            }

            // The first answer has now been waited on, so nothing stays suppressed. Reached even when no answer came, so an
            // unreachable Platform still settles the state.
            _awaitingFirstRefresh = false;

            // Answered with no token, as opposed to no answer at all: the Platform has revoked the key, so return to the
            // Community license.
            if (response?.Status == "no_token")
            {
                return await RevokeAsync();
            }

            var changed = false;

            // The Platform renewed the licence token; a renewed token that fails validation is logged and not applied.
            if (RenewedKey(response) is { } renewed)
            {
                // Any renewed token here has already passed validation in RenewedKey.
                _key = renewed;
                changed = true;
            }

            // Adopt the address the Platform reads off the key, since no earlier path set it for a key that arrived empty or
            // from before the setting existed, and follow the account when it moves to another one.
            if (EmailOf(response) is { } email && email != _email)
            {
                _email = email;
                changed = true;
            }

            if (changed)
            {
                await PersistAsync(RequireSettings());
            }

            // Validated again even when nothing changed, so a key that lapsed since the last check
            // is published as lapsed.
            var result = _validator.Validate(_key);
            await PublishAsync(result);
            return result;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Asks the Platform about the key, off the gate so activation keeps moving. An unreachable Platform yields no answer.
    /// </summary>
    private async Task<LicenseRefreshResponse?> AskPlatformAsync(string key, CancellationToken ct)
    {
        try
        {
            return await _refreshService.RefreshAsync(key, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Reaching the Platform is a bonus, not a requirement: the key already on hand keeps working
            _logger.LogWarning(ex, "Could not reach the Platform about a license key; carrying on without its answer");
            return null;
        }
    }

    /// <summary>
    /// The renewed key the Platform offered, when it validates; anything else is logged and left alone.
    /// </summary>
    private string? RenewedKey(LicenseRefreshResponse? response)
    {
        // An answer that claims a new token but gives a blank one is treated as offering none.
        if (response is not { HasNewToken: true } || Normalize(response.Token) is not { } token)
        {
            return null;
        }

        var result = _validator.Validate(token);
        if (result.Status == LicenseStatus.Valid)
        {
            return token;
        }

        _logger.LogWarning("The Platform returned a license that failed validation ({Status}); keeping the current one", result.Status);
        return null;
    }

    /// <summary>The address the answer names, or null when there is none to adopt.</summary>
    private static string? EmailOf(LicenseRefreshResponse? response) =>
        string.IsNullOrWhiteSpace(response?.Email) ? null : response.Email.Trim();

    /// <summary>
    /// Returns the key to the Community terms and reports that resolution, under the gate the caller holds.
    /// </summary>
    private async Task<LicenseValidationResult> RevokeAsync()
    {
        _logger.LogWarning("The Platform reports the stored license as revoked; returning to the Community license");

        _key = null;
        _email = null;
        // Remembered so the notice reflects the revocation.
        _revoked = true;
        await PersistAsync(RequireSettings());

        var result = new LicenseValidationResult(LicenseStatus.Invalid, RevokedMessage);
        await PublishAsync(result);
        return result;
    }

    private void EnsureLoaded()
    {
        if (!_loaded)
        {
            Load();
        }
    }

    private void Load()
    {
        var settings = _settingsProvider.GetSettings<LicenseSettings>();
        _key = Normalize(settings?.LicenseKey);
        _email = settings?.LicensedEmail;

        var diagnostics = _settingsProvider.GetSettings<DiagnosticsSettings>();
        _choices = new DiagnosticsChoices(
            UsageTelemetry: settings?.UsageTelemetryEnabled ?? diagnostics?.UsageDiagnosticsEnabled ?? false,
            CrashReporting: settings?.CrashReportingEnabled ?? diagnostics?.CrashReportingEnabled ?? false,
            ErrorReporting: settings?.ErrorReportingEnabled ?? false);

        // The terms count as accepted unless LicenseTerms says they still need acceptance.
        _termsAccepted = !LicenseTerms.NeedsAcceptance(settings);
        _announcedNotice = string.IsNullOrEmpty(settings?.AnnouncedNotice) ? null : settings!.AnnouncedNotice;
        _loaded = true;
    }

    private async Task PersistAsync(LicenseSettings settings)
    {
        // No key is stored as an empty string, and Load reads that back as null through Normalize.
        settings.LicenseKey = _key ?? string.Empty;
        settings.LicensedEmail = _email;
        // The choices are stored with the license settings; the diagnostics settings are only read as a fallback.
        settings.UsageTelemetryEnabled = _choices.UsageTelemetry;
        settings.CrashReportingEnabled = _choices.CrashReporting;
        settings.ErrorReportingEnabled = _choices.ErrorReporting;
        settings.AnnouncedNotice = _announcedNotice;
        settings.MarkDirty();
        await _settingsProvider.NotifySettingsChangedAsync(settings);
    }

    private async Task PublishAsync(LicenseValidationResult result)
    {
        // Current must be rebuilt before AnnounceAsync, which reads its notice.
        UpdateState(result);

        // Announce first, before the change is published.
        await AnnounceAsync();

        await _bus.PublishAsync(new LicenseChangedEvent());

        // The agent limit reads Current, so it is told whenever the state is resolved.
        await _bus.PublishAsync(new AgentLimitChangedEvent());
    }

    private void UpdateState(LicenseValidationResult result)
    {
        _result = result;
        // No notice is shown while the first answer is awaited. This keeps AnnounceAsync from
        // recording or showing a notice that the Platform may yet make moot.
        var notice = _awaitingFirstRefresh ? LicenseNotice.None : LicenseNotice.For(result, _revoked);
        // The snapshot also asks for terms acceptance while the first answer is awaited.
        Current = new LicenseSnapshot(result, _email, _choices, DiagnosticsHeld: !_termsAccepted || _awaitingFirstRefresh, notice, IsResolved: true);
    }

    /// <summary>
    /// Surfaces the state when, and only when, the advisory has changed since it was last shown. No announcement is ever made
    /// ahead of the terms, and none while a stored key is still awaiting its first answer from the Platform. A notice without
    /// announcement text is recorded but not published.
    /// </summary>
    private async Task AnnounceAsync()
    {
        var notice = Current.Notice;
        // Before the terms are accepted, the announced id is left untouched. A notice that arrives
        // early is therefore still shown once they are.
        if (!_termsAccepted || notice.Id == _announcedNotice)
        {
            return;
        }

        // The id is recorded and saved even when the notice has no text, so the same notice is not
        // handled twice.
        _announcedNotice = notice.Id;
        await PersistAsync(RequireSettings());

        if (notice.Announcement(_product) is { } text)
        {
            await _bus.PublishAsync(new LicenseAnnouncementEvent(text));
        }
    }

    /// <summary>
    /// Throws rather than losing a change when the licence settings are not registered.
    /// </summary>
    private LicenseSettings RequireSettings() =>
        _settingsProvider.GetSettings<LicenseSettings>()
        ?? throw new InvalidOperationException("LicenseSettings is not registered with the settings provider.");

    private static string? Normalize(string? key) => string.IsNullOrWhiteSpace(key) ? null : key.Trim();
}

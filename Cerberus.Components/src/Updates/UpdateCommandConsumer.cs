/*
 * Handles the menu's check-for-updates command and the update-failure event it shares with
 * background checks. A click on a build that is not installed gets an info notice, and an already
 * cached update opens the dialog at once. Otherwise the click opens a window in
 * MenuUpdateCheckState, runs the check and closes the window. A failure arriving inside that
 * window is claimed, logged and announced by the second handler, and the first handler then stays
 * silent.
 */
using Cerberus.Components.NativeMenu.Commands;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Desktop.Updates;
using Mythetech.Framework.Desktop.Updates.Events;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Updates;

/// <summary>
/// Runs native menu update checks: notification attribution for the failure it shares with
/// the background checker, and the two outcomes a click can produce.
/// </summary>
public sealed class UpdateCommandConsumer :
    IConsumer<CheckForUpdates>,
    IConsumer<UpdateCheckFailed>
{
    private readonly IUpdateService _updateService;
    private readonly IMessageBus _messageBus;
    private readonly MenuUpdateCheckState _checkState;
    private readonly ILogger<UpdateCommandConsumer> _logger;
    
    public UpdateCommandConsumer(
        IUpdateService updateService,
        IMessageBus messageBus,
        MenuUpdateCheckState checkState,
        ILogger<UpdateCommandConsumer> logger)
    {
        _updateService = updateService;
        _messageBus = messageBus;
        _checkState = checkState;
        _logger = logger;
    }
    
    public async Task Consume(CheckForUpdates message)
    {
        if (!_updateService.IsInstalled)
        {
            await _messageBus.PublishAsync(new AddNotification(
                "Updates are not available for this install",
                Severity.Info));
            return;
        }
        
        if (_updateService.AvailableUpdate != null)
        {
            await _messageBus.PublishAsync(UpdateDialog.Show());
            return;
        }
        
        // The window must be open before awaiting, so that a failure event published while the
        // check runs can be claimed. BeginCheck also clears any failure flag left from an earlier
        // check.
        _checkState.BeginCheck();
        bool failed;
        try
        {
            await _updateService.CheckForUpdatesAsync();
        }
        finally
        {
            // EndCheck sits in finally so the window closes even if the check throws. An open
            // window would let later background failures be claimed and announced as menu
            // failures.
            failed = _checkState.EndCheck();
        }
        
        // The failure arrived while this check ran; its notification is written.
        if (failed)
        {
            return;
        }
        
        // An empty cache after this click's check means it found nothing.
        if (_updateService.AvailableUpdate == null)
        {
            // This check succeeded and left no cached update.
            await _messageBus.PublishAsync(new AddNotification(
                "Cerberus is up to date",
                Severity.Info));
        }
        else
        {
            await _messageBus.PublishAsync(UpdateDialog.Show());
        }
    }
    
    public async Task Consume(UpdateCheckFailed message)
    {
        // Failures outside a menu check window get no notification or log from this handler.
        if (!_checkState.TryClaimFailure())
        {
            return;
        }
        
        _logger.LogWarning(message.Error, "Checking for updates from the menu failed");
        await _messageBus.PublishAsync(new AddNotification(
            "Could not check for updates",
            Severity.Error));
    }
}

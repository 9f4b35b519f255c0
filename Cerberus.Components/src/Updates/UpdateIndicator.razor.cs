/*
 * Re-renders whenever an UpdateCheckCompleted message arrives, so output built from the injected
 * update service is refreshed. OpenAsync raises the shared Update Available dialog by publishing
 * its command.
 */
using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Desktop.Updates;
using Mythetech.Framework.Desktop.Updates.Events;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Updates;

public partial class UpdateIndicator : ComponentConsumer<UpdateCheckCompleted>
{
    [Inject]
    private IUpdateService UpdateService { get; set; } = null!;
    
    protected override Task Consume(UpdateCheckCompleted message, CancellationToken cancellationToken)
    {
        StateHasChanged();
        return Task.CompletedTask;
    }
    
    private Task OpenAsync() => MessageBus.PublishAsync(UpdateDialog.Show());
}

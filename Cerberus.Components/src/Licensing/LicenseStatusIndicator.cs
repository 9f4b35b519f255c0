/*
 * Shows a small warning button with the license notice text for the current UTC time, or renders
 * nothing when there is no such text. It re-renders on each LicenseChangedEvent from its
 * message-bus consumer base, so the text follows license changes. Clicking the button publishes a
 * command to open settings at the license section.
 */
using Cerberus.Core.Licensing;
using Cerberus.Core.Licensing.Events;
using Cerberus.Components.Dialogs;
using Cerberus.Components.Theme;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Cerberus.Components.Licensing;

public class LicenseStatusIndicator : ComponentConsumer<LicenseChangedEvent>
{
    [Inject] private ILicenseService License { get; set; } = null!;

    [Inject] private TimeProvider Clock { get; set; } = null!;

    /// <summary>
    /// StateHasChanged alone is enough, because BuildRenderTree reads License.Current again on
    /// every render.
    /// </summary>
    protected override Task Consume(LicenseChangedEvent message, CancellationToken cancellationToken)
    {
        StateHasChanged();
        return Task.CompletedTask;
    }

    private Task OpenAsync() =>
        MessageBus.PublishAsync(OpenSettings.At("license"));

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The time comes from the injected TimeProvider and is read only while rendering, so the
        // text changes only when a render happens, such as after a license change event.
        var status = License.Current.Notice.StatusText(Clock.GetUtcNow().UtcDateTime);
        // A null status leaves the render tree empty, so the component produces no markup at all.
        if (status == null)
        {
            return;
        }

        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "license-status-indicator");
        __builder.OpenComponent<MtButton>(2);
        __builder.AddComponentParameter(3, "Variant", Variant.Text);
        __builder.AddComponentParameter(4, "Size", Size.Small);
        __builder.AddComponentParameter(5, "Color", MudBlazor.Color.Warning);
        __builder.AddComponentParameter(6, "StartIcon", CerberusIcons.Warning);
        __builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAsync));
        __builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(9, status)));
        __builder.CloseComponent();
        __builder.CloseElement();
    }
}

/*
 * Shows a one-line caption describing the current license. The caption is recomputed from the
 * license service on every render. A license change event triggers a re-render. Nothing is
 * rendered while the license is unresolved.
 */
using Cerberus.Core.Licensing;
using Cerberus.Core.Licensing.Events;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Licensing;

public class LicenseLabel : ComponentConsumer<LicenseChangedEvent>
{
    [Inject]
    private ILicenseService License { get; set; } = default!;

    /// <summary>
    /// Checked in order. A missing snapshot gives generic commercial text, and an unresolved one
    /// gives null. A frozen or expired notice wins over the tier, so even a community license shows
    /// "ended". Example: a resolved non-community snapshot with no notice and an empty email yields
    /// "Commercial License".
    /// </summary>
    private string? Label
    {
        get
        {
            var snapshot = License.Current;

            if (snapshot is null)
            {
                return "Commercial License";
            }

            if (!snapshot.IsResolved)
            {
                return null;
            }

            var notice = snapshot.Notice;

            if (notice is not null && (notice.Kind == Mythetech.Platform.Sdk.Licensing.LicenseNoticeKind.Frozen
                                       || notice.Kind == Mythetech.Platform.Sdk.Licensing.LicenseNoticeKind.Expired))
            {
                return "Commercial license ended";
            }

            if (snapshot.Tier == Mythetech.Platform.Sdk.Licensing.LicenseTier.Community)
            {
                return "Community License (non-commercial use)";
            }

            return string.IsNullOrEmpty(snapshot.Email) ? "Commercial License" : $"Licensed to {snapshot.Email}";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var label = Label;

        // A null label writes no output, so the component takes no space until the license
        // resolves.
        if (label is null)
        {
            return;
        }

        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.caption);
        builder.AddComponentParameter(2, "Class", "mud-text-secondary");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(text => text.AddContent(4, label)));
        builder.CloseComponent();
    }

    protected override Task Consume(LicenseChangedEvent message, CancellationToken cancellationToken)
    {
        // Label reads the service during render, so requesting a render is enough to show the
        // change.
        StateHasChanged();

        return Task.CompletedTask;
    }
}

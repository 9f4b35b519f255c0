/*
 * Renders the About dialog entirely in C#: a MudDialog whose title, body and actions slots are
 * each filled by a method used as a RenderFragment. The body stacks an icon, the product name, a
 * tagline, the version from CerberusVersion.Current and a LicenseLabel, and the actions row holds
 * one button that closes the dialog through the cascaded dialog instance. No state is kept between
 * renders.
 */
using Cerberus.Components.Infrastructure;
using Cerberus.Components.Licensing;
using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;

namespace Cerberus.Components.Dialogs;

public class AboutDialog : ComponentBase
{
    /// <summary>
    /// Supplied by the surrounding dialog when it is shown through MudBlazor's dialog service; if
    /// the component is rendered without one, this stays null and Close does nothing because of the
    /// null-conditional call.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;

    private string Version => CerberusVersion.Current;

    /// <summary>
    /// Closing with Ok(true) gives whoever awaits the dialog's result a non-canceled result that
    /// carries true.
    /// </summary>
    private void Close() => MudDialog?.Close(DialogResult.Ok(true));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Parameter names are passed as strings, so each must exactly match a property on the
        // target component, and a mismatch only fails at runtime.
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "about-cerberus-dialog");
        builder.AddComponentParameter(2, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddComponentParameter(3, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(4, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private static void RenderTitle(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, "About Cerberus")));
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 4);
        builder.AddComponentParameter(2, "AlignItems", (AlignItems?)AlignItems.Center);
        builder.AddComponentParameter(3, "Class", "pa-4");
        // The nested fragment gets its own builder, so its sequence numbers start again at 0;
        // within it they must stay constant and unique.
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<MudIcon>(0);
            stack.AddComponentParameter(1, "Icon", CerberusIcons.Agent);
            stack.AddComponentParameter(2, "Size", Size.Large);
            stack.AddComponentParameter(3, "Color", Color.Primary);
            stack.AddComponentParameter(4, "Style", "font-size: 64px;");
            stack.CloseComponent();

            stack.OpenComponent<MudText>(5);
            stack.AddComponentParameter(6, "Class", "app-header-font");
            stack.AddComponentParameter(7, "Typo", Typo.h4);
            stack.AddComponentParameter(8, "Color", Color.Primary);
            stack.AddComponentParameter(9, "ChildContent",
                (RenderFragment)(text => text.AddContent(0, "Cerberus")));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(10);
            stack.AddComponentParameter(11, "Typo", Typo.body2);
            stack.AddComponentParameter(12, "Class", "mud-text-secondary");
            stack.AddComponentParameter(13, "Align", Align.Center);
            stack.AddComponentParameter(14, "ChildContent",
                (RenderFragment)(text => text.AddContent(0, "Multi-agent orchestration for software development")));
            stack.CloseComponent();

            stack.OpenComponent<MudText>(15);
            stack.AddComponentParameter(16, "Typo", Typo.caption);
            stack.AddComponentParameter(17, "Class", "mud-text-secondary");
            // Version is read each time this fragment runs, and the two content frames render as
            // "Version " followed by its value.
            stack.AddComponentParameter(18, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(0, "Version ");
                text.AddContent(1, Version);
            }));
            stack.CloseComponent();

            stack.OpenComponent<LicenseLabel>(19);
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        // The spacer takes up the free width, so the Close button sits at the far end of the
        // actions row.
        builder.OpenComponent<MudSpacer>(0);
        builder.CloseComponent();

        builder.OpenComponent<MtButton>(1);
        // Passing this as the receiver makes this component re-render after Close runs; Close
        // takes no arguments, so the mouse event data is ignored.
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.AddComponentParameter(4, "Variant", Variant.Filled);
        builder.AddComponentParameter(5, "ChildContent",
            (RenderFragment)(content => content.AddContent(0, "Close")));
        builder.CloseComponent();
    }
}

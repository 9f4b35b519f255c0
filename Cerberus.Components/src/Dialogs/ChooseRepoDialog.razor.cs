/*
 * Shows a dialog with an optional message and a repo picker, closing with the chosen project ID as
 * the dialog's Ok data or cancelling it. The choice lives only in _projectId, which starts as
 * Guid.Empty and keeps the confirm button disabled until RepoSelect reports a value.
 */
using Cerberus.Components.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Variant = MudBlazor.Variant;

namespace Cerberus.Components.Dialogs;

/// <summary>
/// Dialog for choosing a project (repo), with an optional message and a custom
/// confirm button text.
/// </summary>
public class ChooseRepoDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }

    /// <summary>
    /// Guid.Empty means nothing is chosen yet; the confirm button's disabled state reads it.
    /// </summary>
    private Guid _projectId;

    [Parameter] public string? Message { get; set; }
    [Parameter] public string ConfirmText { get; set; } = "OK";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddComponentParameter(1, "DialogContent", (RenderFragment)RenderContent);
        builder.AddComponentParameter(2, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(0);
        builder.AddComponentParameter(1, "Spacing", 3);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(stack =>
        {
            // The message is left out when null or empty; the picker still uses sequence numbers 3
            // to 5 so they stay stable either way.
            if (!string.IsNullOrEmpty(Message))
            {
                stack.OpenComponent<MudText>(0);
                stack.AddComponentParameter(1, "Typo", Typo.body1);
                stack.AddComponentParameter(2, "ChildContent", (RenderFragment)(text => text.AddContent(0, Message)));
                stack.CloseComponent();
            }

            stack.OpenComponent<RepoSelect>(3);
            stack.AddComponentParameter(4, "Value", _projectId);
            stack.AddComponentParameter(5, "ValueChanged",
                EventCallback.Factory.Create<Guid>(this, value => _projectId = value));
            stack.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MtButton>(0);
        builder.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(2, "Variant", Variant.Text);
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Cancel")));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "choose-repo-confirm");
        builder.OpenComponent<MtButton>(6);
        builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Confirm));
        builder.AddComponentParameter(8, "Color", Color.Primary);
        builder.AddComponentParameter(9, "Variant", Variant.Filled);
        builder.AddComponentParameter(10, "Disabled", _projectId == Guid.Empty);
        // Shows "OK" unless the caller passes its own text.
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, ConfirmText)));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void Cancel() => MudDialog?.Cancel();
    /// <summary>
    /// Confirm is reachable only with a non-empty ID, since the button is disabled otherwise; the
    /// caller reads the Guid from the result data.
    /// </summary>
    private void Confirm() => MudDialog?.Close(DialogResult.Ok(_projectId));
}

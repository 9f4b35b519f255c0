/*
 * A dialog renames the current workspace. OnInitialized copies the current workspace and its name
 * into fields, and the text field edits that name. Pressing Enter or clicking the Rename button
 * calls RenameAsync, and CanRename gates both paths. CanRename requires a loaded workspace and a
 * non-blank name whose trimmed form differs from the current name. A failed Result shows its error
 * and leaves the dialog open; a successful one closes the dialog with the returned workspace as
 * its Ok result.
 */
using System.Threading.Tasks;
using Cerberus.Core.Common;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;

namespace Cerberus.Components.Dialogs;

public class RenameWorkspaceDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Inject]
    private IWorkspaceService WorkspaceService { get; set; } = default!;

    /// <summary>
    /// A snapshot of CurrentWorkspace taken at initialization; if it is null, CanRename stays false
    /// for the dialog's whole life.
    /// </summary>
    private Workspace? _workspace;
    private string _name = string.Empty;
    /// <summary>
    /// Set only after a failed rename; the alert renders while it is non-empty.
    /// </summary>
    private string? _errorMessage;

    /// <summary>
    /// For example, with the current name "Main", an input of " Main " trims to "Main" and gives
    /// false, "Main2" gives true, and "" gives false.
    /// </summary>
    private bool CanRename =>
        _workspace is not null &&
        !string.IsNullOrWhiteSpace(_name) &&
        _name.Trim() != _workspace.Name;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 3);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<MtTextField<string>>(5);
                stack.AddComponentParameter(6, "Label", "Workspace Name");
                stack.AddComponentParameter(7, "AutoFocus", true);
                // Lets Enter submit without the button; see OnKeyDownAsync.
                stack.AddComponentParameter(8, "OnKeyDown",
                    EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
                stack.AddComponentParameter(9, "Value", _name);
                stack.AddComponentParameter(10, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _name = value));
                stack.CloseComponent();

                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    stack.OpenComponent<MudAlert>(11);
                    stack.AddComponentParameter(12, "Severity", Severity.Error);
                    stack.AddComponentParameter(13, "Dense", true);
                    stack.AddAttribute(14, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddContent(15, _errorMessage);
                    }));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(16, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MtButton>(17);
            actions.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddComponentParameter(19, "Variant", Variant.Text);
            actions.AddAttribute(20, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(21, "Cancel");
            }));
            actions.CloseComponent();

            actions.OpenComponent<MtButton>(23);
            actions.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RenameAsync));
            actions.AddComponentParameter(25, "Class", "rename-workspace-confirm");
            actions.AddComponentParameter(26, "Color", Color.Primary);
            actions.AddComponentParameter(27, "Variant", Variant.Filled);
            // Recomputed on every render, since each keystroke re-renders through the ValueChanged
            // callback bound to this component.
            actions.AddComponentParameter(28, "Disabled", !CanRename);
            actions.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(30, "Rename");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        _workspace = WorkspaceService.CurrentWorkspace;
        // Pre-fills the field with the current name, or leaves it empty when there is no
        // workspace.
        _name = _workspace?.Name ?? string.Empty;
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    private Task OnKeyDownAsync(KeyboardEventArgs args)
    {
        // Only the key value "Enter" triggers a rename; all other keys complete at once with no
        // effect.
        return args.Key == "Enter" ? RenameAsync() : Task.CompletedTask;
    }

    private async Task RenameAsync()
    {
        // Needed because the Enter path never passes through the disabled button, so it must
        // repeat the same check.
        if (!CanRename)
        {
            return;
        }

        // The null-forgiving operator relies on CanRename having just confirmed that _workspace is
        // set; the name is sent trimmed.
        Result<Workspace> result = await WorkspaceService.RenameWorkspaceAsync(_workspace!.Id, _name.Trim());
        if (result.IsFailure)
        {
            // Falls back to a generic message when the failed result carries no error text.
            _errorMessage = result.ErrorMessage ?? "The workspace could not be renamed.";
            return;
        }

        // The workspace returned by the service, not the local snapshot, becomes the dialog
        // result.
        MudDialog?.Close(DialogResult.Ok(result.Value));
    }
}

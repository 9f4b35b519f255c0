/*
 * A hand-built Blazor dialog collects a repository id, a worktree name and an optional base
 * branch, then asks the worktree service to create that worktree. Each input writes straight into
 * a private field through its ValueChanged callback. The Create button stays disabled while a
 * request is running or while the name is empty or only whitespace. CreateWorktreeAsync sets a
 * busy flag and calls the service. It then either closes the cascading dialog instance with the
 * new worktree as the Ok result, or keeps the dialog open and shows the exception message.
 */
using System;
using System.Threading.Tasks;
using Cerberus.Components.Workspaces;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;

namespace Cerberus.Components.Dialogs;

public class NewWorktreeDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Inject]
    private IWorktreeService WorktreeService { get; set; } = default!;

    /// <summary>
    /// Holds Guid.Empty until RepoSelect reports a choice, and is passed to the service exactly as
    /// it stands.
    /// </summary>
    private Guid _projectId;
    private string _name = string.Empty;
    /// <summary>
    /// Null or whitespace means the service receives null, which the field's placeholder describes
    /// as the current branch; any other text is trimmed before it is sent.
    /// </summary>
    private string? _baseBranch;
    /// <summary>
    /// True while a create call is in flight; it disables Create and puts a spinner in front of its
    /// label.
    /// </summary>
    private bool _isCreating;
    /// <summary>
    /// Set from the exception of a failed attempt and cleared when the next attempt starts; the
    /// alert renders only while it is non-empty.
    /// </summary>
    private string? _errorMessage;

    /// <summary>
    /// Sequence numbers are literal constants per call site so the renderer can match frames
    /// between renders; the gaps in the numbering have no effect.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudStack>(2);
            content.AddComponentParameter(3, "Spacing", 4);
            content.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<RepoSelect>(5);
                stack.AddComponentParameter(6, "Value", _projectId);
                // The callback is created with this as receiver, so the component re-renders after
                // each change, which keeps the Create button's Disabled state current.
                stack.AddComponentParameter(7, "ValueChanged",
                    EventCallback.Factory.Create<Guid>(this, value => _projectId = value));
                stack.CloseComponent();

                stack.OpenComponent<MtTextField<string>>(9);
                stack.AddComponentParameter(10, "Label", "Worktree Name");
                stack.AddComponentParameter(11, "Placeholder", "e.g., spike-auth, try-new-parser");
                stack.AddComponentParameter(12, "Value", _name);
                stack.AddComponentParameter(13, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _name = value));
                stack.CloseComponent();

                stack.OpenComponent<MtTextField<string>>(15);
                stack.AddComponentParameter(16, "Label", "Base Branch");
                stack.AddComponentParameter(17, "Placeholder", "Leave empty for current branch");
                stack.AddComponentParameter(18, "Value", _baseBranch);
                stack.AddComponentParameter(19, "ValueChanged",
                    EventCallback.Factory.Create<string>(this, value => _baseBranch = value));
                stack.CloseComponent();

                // The alert appears only after a failed attempt; a successful one closes the
                // dialog instead.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    stack.OpenComponent<MudAlert>(20);
                    stack.AddComponentParameter(21, "Severity", Severity.Error);
                    stack.AddComponentParameter(22, "Dense", true);
                    stack.AddAttribute(23, "ChildContent", (RenderFragment)(alert =>
                    {
                        alert.AddContent(24, _errorMessage);
                    }));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();
        }));
        builder.AddAttribute(25, "DialogActions", (RenderFragment)(actions =>
        {
            actions.OpenComponent<MtButton>(26);
            actions.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
            actions.AddComponentParameter(28, "Variant", Variant.Text);
            actions.AddAttribute(29, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(30, "Cancel");
            }));
            actions.CloseComponent();

            actions.OpenComponent<MtButton>(32);
            actions.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateWorktreeAsync));
            actions.AddComponentParameter(34, "Class", "new-worktree-confirm");
            actions.AddComponentParameter(35, "Color", Color.Primary);
            actions.AddComponentParameter(36, "Variant", Variant.Filled);
            // Re-evaluated on every render; for example, a name of "   " keeps the button disabled
            // because IsNullOrWhiteSpace treats it as blank.
            actions.AddComponentParameter(37, "Disabled", _isCreating || string.IsNullOrWhiteSpace(_name));
            actions.AddAttribute(38, "ChildContent", (RenderFragment)(text =>
            {
                if (_isCreating)
                {
                    text.OpenComponent<MudProgressCircular>(39);
                    text.AddComponentParameter(40, "Size", Size.Small);
                    text.AddComponentParameter(41, "Indeterminate", true);
                    text.AddComponentParameter(42, "Class", "mr-2");
                    text.CloseComponent();
                }
                text.AddContent(43, "Create");
            }));
            actions.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    private async Task CreateWorktreeAsync()
    {
        // The state is changed and a render is requested before the await, so the spinner and
        // disabled button are visible while the service runs.
        _isCreating = true;
        _errorMessage = null;
        StateHasChanged();

        try
        {
            // For example, a name of " spike " is sent as "spike", a base branch of " main " as
            // "main", and a base branch of "   " as null.
            var worktree = await WorktreeService.CreateWorktreeAsync(
                _projectId,
                _name.Trim(),
                string.IsNullOrWhiteSpace(_baseBranch) ? null : _baseBranch.Trim());

            // The created worktree becomes the dialog result for whoever opened it.
            MudDialog?.Close(DialogResult.Ok(worktree));
        }
        catch (Exception ex)
        {
            // Any exception becomes the visible error text, and the dialog stays open so the user
            // can edit and retry.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs on both paths; after a failure it re-enables Create and renders the alert.
            _isCreating = false;
            StateHasChanged();
        }
    }
}

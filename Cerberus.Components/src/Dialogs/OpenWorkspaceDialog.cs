/*
 * A dialog lists every workspace other than the one currently open, with the most recently opened
 * first, so the user can switch to one. OnInitializedAsync loads and filters the list once from
 * the workspace service. The render then shows either an empty-state line or one clickable row per
 * workspace, each with its repo count. Choosing a row closes the dialog with that workspace's id
 * and publishes an OpenWorkspace message on the message bus. Cancel only cancels the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Components.Theme;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Dialogs;

public class OpenWorkspaceDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Inject]
    private IWorkspaceService WorkspaceService { get; set; } = default!;

    [Inject]
    private IMessageBus MessageBus { get; set; } = default!;

    /// <summary>
    /// Empty until OnInitializedAsync finishes, so any render before the load completes shows the
    /// empty-state text.
    /// </summary>
    private IReadOnlyList<Workspace> _workspaces = Array.Empty<Workspace>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudBlazor.MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            // This return leaves only the content fragment; the Cancel action is still built.
            if (_workspaces.Count == 0)
            {
                content.OpenComponent<MudText>(2);
                content.AddComponentParameter(3, "Typo", Typo.body2);
                content.AddComponentParameter(4, "Class", "mud-text-secondary");
                content.AddAttribute(5, "ChildContent", (RenderFragment)(text =>
                {
                    text.AddContent(6, "No other workspaces yet.");
                }));
                content.CloseComponent();
                return;
            }

            content.OpenComponent<MudList<Workspace>>(7);
            content.AddComponentParameter(8, "Dense", true);
            content.AddAttribute(9, "ChildContent", (RenderFragment)(list =>
            {
                foreach (var workspace in _workspaces)
                {
                    list.OpenComponent<MudListItem<Workspace>>(10);
                    list.AddComponentParameter(11, "Class", "open-workspace-row");
                    list.AddComponentParameter(12, "Icon", CerberusIcons.Workspace);
                    list.AddComponentParameter(13, "Text", workspace.Name);
                    list.AddComponentParameter(14, "SecondaryText", RepoCount(workspace));
                    list.AddComponentParameter(15, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseAsync(workspace)));
                    // Keys each row by workspace id so diffing ties rows to workspaces rather than
                    // to their positions.
                    list.SetKey(workspace.Id);
                    list.CloseComponent();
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
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Null when no workspace is open, in which case the filter below keeps every workspace.
        var openId = WorkspaceService.CurrentWorkspace?.Id;
        var workspaces = await WorkspaceService.GetWorkspacesAsync();
        _workspaces = workspaces
            .Where(workspace => workspace.Id != openId)
            .OrderByDescending(workspace => workspace.LastOpenedAt)
            .ToList();
    }

    /// <summary>
    /// Picks singular or plural text: 0 projects gives "No repos", 1 gives "1 repo", 3 gives "3
    /// repos".
    /// </summary>
    private static string RepoCount(Workspace workspace)
    {
        var count = workspace.Projects.Count;

        return count switch
        {
            0 => "No repos",
            1 => "1 repo",
            _ => $"{count} repos"
        };
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }

    private async Task ChooseAsync(Workspace workspace)
    {
        // The dialog closes first with the id as its result; the OpenWorkspace message is then
        // published separately for whatever handles it.
        MudDialog?.Close(DialogResult.Ok(workspace.Id));
        await MessageBus.PublishAsync(new OpenWorkspace(workspace.Id));
    }
}

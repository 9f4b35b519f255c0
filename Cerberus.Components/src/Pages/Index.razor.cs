/*
 * Code-behind for a start page. It checks whether any workspace other than the open one exists,
 * loads a JavaScript module after the first render to start a canvas shader, and turns button
 * actions into messages on the bus. The module reference is kept so disposal can stop the shader
 * and release it.
 */
using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Pages;

public partial class Index : ComponentBase, IAsyncDisposable
{
    [Inject]
    private IWorkspaceService WorkspaceService { get; set; } = default!;

    [Inject]
    private IMessageBus MessageBus { get; set; } = default!;

    [Inject]
    private IJSRuntime JSRuntime { get; set; } = default!;

    private IJSObjectReference? _fireModule;
    private bool _hasOtherWorkspaces;
    private bool _initialized;

    protected override async Task OnInitializedAsync()
    {
        var openId = WorkspaceService.CurrentWorkspace?.Id;
        var workspaces = await WorkspaceService.GetWorkspacesAsync();
        // With no workspace open, openId is null, so any listed workspace counts as another.
        _hasOtherWorkspaces = workspaces.Any(workspace => workspace.Id != openId);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender && !_initialized)
        {
            // Set before awaiting, so setup runs at most once.
            _initialized = true;
            try
            {
                _fireModule = await JSRuntime.InvokeAsync<IJSObjectReference>(
                    "import", "./fireShader.js");
                await _fireModule.InvokeVoidAsync("initFireShader", "fire-canvas");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to initialize fire shader: {ex.Message}");
            }
        }
    }

    private Task NewWorkspaceAsync() =>
        MessageBus.PublishAsync(new NewWorkspace());

    private Task OpenFolderAsync() =>
        MessageBus.PublishAsync(new OpenFolder());

    private Task ChooseWorkspaceAsync() =>
        MessageBus.PublishAsync(new ChooseWorkspace());

    public async ValueTask DisposeAsync()
    {
        if (_fireModule is not null)
        {
            try
            {
                await _fireModule.InvokeVoidAsync("stopFireShader");
                await _fireModule.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
            }
        }
    }
}

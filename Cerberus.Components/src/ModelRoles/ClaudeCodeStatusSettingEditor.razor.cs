/*
 * Renders the Claude CLI status view from the injected state's current snapshot and re-renders
 * whenever that state raises StatusChanged. The handler is attached in OnInitialized and detached
 * in Dispose, so the injected state stops calling into this component once it leaves the page. The
 * child view's recheck action goes straight to the state's CheckAsync.
 */
using System;
using System.Threading.Tasks;
using Cerberus.Core.Agents;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mythetech.Agents.Components.Status;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Components.ModelRoles;

/// <summary>
/// Status view for the Claude Code CLI. Owns the subscription lifecycle for the CLI's
/// <see cref="IClaudeCliState"/> snapshot.
/// </summary>
public class ClaudeCodeStatusSettingEditor : ComponentBase, IDisposable
{
    [Inject] private IClaudeCliState ClaudeCli { get; set; } = default!;

    [Parameter, EditorRequired] public SettingsBase Settings { get; set; } = default!;
    [Parameter, EditorRequired] public System.Reflection.PropertyInfo Property { get; set; } = default!;
    [Parameter, EditorRequired] public SettingAttribute Attribute { get; set; } = default!;
    [Parameter] public EventCallback OnValueChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ClaudeCliStatusView>(0);
        // Status is read during each render, so every render passes whatever snapshot the state
        // holds at that moment.
        builder.AddComponentParameter(1, "Status", ClaudeCli.Status);
        builder.AddComponentParameter(2, "OnRecheck", EventCallback.Factory.Create(this, RecheckAsync));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        ClaudeCli.StatusChanged += OnStatusChanged;
    }

    private Task RecheckAsync() => ClaudeCli.CheckAsync();

    /// <summary>
    /// InvokeAsync runs StateHasChanged on the renderer's dispatcher, so the re-render works
    /// whichever thread raises StatusChanged.
    /// </summary>
    private Task OnStatusChanged() => InvokeAsync(StateHasChanged);

    public void Dispose()
    {
        // Detaching here means the state keeps no reference to this component after disposal.
        ClaudeCli.StatusChanged -= OnStatusChanged;
    }
}

using System;
using System.Threading.Tasks;
using Cerberus.Components.Dialogs;
using Cerberus.Components.Theme;
using Cerberus.Core.Agents;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Agents;

/// <summary>
/// Compact warning shown when no model is ready. It opens the existing provider
/// surface; all readiness decisions remain in Cerberus.Core.
/// </summary>
public partial class AgentReadinessIndicator : ComponentBase, IDisposable
{
    [Inject]
    private IAgentReadiness Readiness { get; set; } = null!;

    [Inject]
    private IMessageBus MessageBus { get; set; } = null!;

    /// <summary>
    /// Readiness can change at any time, so the indicator re-renders on each change rather than
    /// reading once.
    /// </summary>
    protected override void OnInitialized()
    {
        Readiness.ReadinessChanged += OnReadinessChanged;
    }

    /// <summary>
    /// The event may fire off the renderer's thread, so the re-render goes through InvokeAsync.
    /// </summary>
    private Task OnReadinessChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Opens settings on the Providers section, where models are set up.
    /// </summary>
    private Task OpenAsync() => MessageBus.PublishAsync<ShowDialog>(OpenSettings.At("Providers"));

    public void Dispose()
    {
        Readiness.ReadinessChanged -= OnReadinessChanged;
    }
}

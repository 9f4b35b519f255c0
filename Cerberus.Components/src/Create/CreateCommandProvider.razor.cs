/*
 * Turns create commands from the message bus into UI actions. Run, session and worktree commands
 * open a large, full-width dialog that closes on Escape, while plan and task commands navigate to
 * their form routes. A plan request first hands its seed to the shared plan seed state and
 * activates this window before navigating to the plan route. The component subscribes to all six
 * message types on initialization and unsubscribes from the same six on dispose.
 */
using System;
using System.Threading.Tasks;
using Cerberus.Components.Create.Commands;
using Cerberus.Components.Dialogs;
using Cerberus.Components.Runs;
using Cerberus.Components.Workspaces;
using Cerberus.Core.Runs.Events;
using Microsoft.AspNetCore.Components;
using Mythetech.Framework.Infrastructure.MessageBus;
using MudBlazor;

namespace Cerberus.Components.Create;

/// <summary>
/// Opens the command-first create flow. The + control publishes these commands;
/// existing dialogs and full-form routes remain the advanced destinations.
/// </summary>
public class CreateCommandProvider : ComponentBase, IConsumer<CreateRun>, IConsumer<PlanRequested>,
    IConsumer<CreateSession>, IConsumer<CreatePlan>, IConsumer<CreateTask>, IConsumer<CreateWorktree>, IDisposable
{
    public const string PlansCreateRoute = "/plans/new";
    public const string TasksCreateRoute = "/tasks?create=true";

    [Inject]
    private IMessageBus MessageBus { get; set; } = null!;

    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private Cerberus.Components.Plans.PlanSeedState PlanSeeds { get; set; } = null!;

    [Inject]
    private IWorkspaceWindows Windows { get; set; } = null!;

    /// <summary>
    /// Each subscription here has a matching Unsubscribe in Dispose, so adding a message type means
    /// adding it in both places.
    /// </summary>
    protected override void OnInitialized()
    {
        MessageBus.Subscribe<CreateRun>(this);
        MessageBus.Subscribe<PlanRequested>(this);
        MessageBus.Subscribe<CreateSession>(this);
        MessageBus.Subscribe<CreatePlan>(this);
        MessageBus.Subscribe<CreateTask>(this);
        MessageBus.Subscribe<CreateWorktree>(this);
    }

    Task IConsumer<CreateRun>.Consume(CreateRun message)
    {
        return ShowDialogAsync<NewRunDialog>("New Run");
    }

    Task IConsumer<PlanRequested>.Consume(PlanRequested message)
    {
        // The seed is offered before navigating, so it is already stored when the plan route
        // renders.
        PlanSeeds.Offer(message.Seed);
        // Producers ask to focus this source window, not to create a second surface.
        Windows.ActivateThisWindow();
        return NavigateAsync(PlansCreateRoute);
    }

    Task IConsumer<CreateSession>.Consume(CreateSession message)
    {
        return ShowDialogAsync<NewSessionDialog>("New Session");
    }

    Task IConsumer<CreateWorktree>.Consume(CreateWorktree message)
    {
        return ShowDialogAsync<NewWorktreeDialog>("New Worktree");
    }

    Task IConsumer<CreatePlan>.Consume(CreatePlan message)
    {
        return NavigateAsync(PlansCreateRoute);
    }

    Task IConsumer<CreateTask>.Consume(CreateTask message)
    {
        return NavigateAsync(TasksCreateRoute);
    }

    /// <summary>
    /// Bus messages may arrive off the renderer's synchronization context, so the dialog call is
    /// marshalled through InvokeAsync. The returned task completes once the dialog is shown, not
    /// when it closes.
    /// </summary>
    private Task ShowDialogAsync<TDialog>(string title) where TDialog : IComponent
    {
        var options = new DialogOptions { MaxWidth = MaxWidth.Large, FullWidth = true, CloseOnEscapeKey = true };
        return InvokeAsync(() => DialogService.ShowAsync<TDialog>(title, options));
    }

    /// <summary>
    /// NavigateTo is synchronous, so this task completes as soon as navigation is requested.
    /// </summary>
    private Task NavigateAsync(string route)
    {
        return InvokeAsync(() => NavigationManager.NavigateTo(route));
    }

    public void Dispose()
    {
        MessageBus.Unsubscribe<CreateRun>(this);
        MessageBus.Unsubscribe<PlanRequested>(this);
        MessageBus.Unsubscribe<CreateSession>(this);
        MessageBus.Unsubscribe<CreatePlan>(this);
        MessageBus.Unsubscribe<CreateTask>(this);
        MessageBus.Unsubscribe<CreateWorktree>(this);
    }
}

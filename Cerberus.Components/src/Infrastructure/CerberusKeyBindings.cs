/*
 * Registers the app's navigation keyboard shortcuts with a key-binding builder, all under the
 * "Navigation" category. Each entry pairs a string id with a label, a Ctrl-or-Cmd letter chord and
 * a handler that publishes a NavigateTo message with a route on the bus it is given. The shortcuts
 * exist only once Configure has been called with the builder.
 */
using Mythetech.Framework.Infrastructure.Keyboard;
using MudBlazor.Utilities;

namespace Cerberus.Components.Infrastructure;

public static class CerberusKeyBindings
{
    /// <summary>
    /// Each Add below takes one of these constants as its first argument, so each constant names
    /// exactly one binding and can be used to refer to it elsewhere.
    /// </summary>
    public const string NavigateToDashboard = "nav.dashboard";
    public const string NavigateToTasks = "nav.tasks";
    public const string NavigateToSessions = "nav.sessions";
    public const string NavigateToPlans = "nav.plans";
    public const string NavigateToWorktrees = "nav.worktrees";
    public const string NavigateToAgents = "nav.agents";
    public const string NavigateToRuns = "nav.runs";

    /// <summary>
    /// The handlers ignore their second argument and only publish a message, so the page change
    /// itself happens in whatever handles NavigateTo on the bus.
    /// </summary>
    public static void Configure(KeyBindingBuilder builder)
    {
        builder
            .Category("Navigation")
            .Add(
                NavigateToDashboard,
                "Go to dashboard",
                KeyBinding.CtrlOrCmd(JsKey.KeyD),
                (bus, _) => bus.PublishAsync(new NavigateTo("/dashboard")))
            .Add(
                NavigateToTasks,
                "Go to tasks",
                KeyBinding.CtrlOrCmd(JsKey.KeyT),
                (bus, _) => bus.PublishAsync(new NavigateTo("/tasks")))
            .Add(
                NavigateToSessions,
                "Go to sessions",
                KeyBinding.CtrlOrCmd(JsKey.KeyS),
                (bus, _) => bus.PublishAsync(new NavigateTo("/sessions")))
            .Add(
                NavigateToPlans,
                "Go to plans",
                KeyBinding.CtrlOrCmd(JsKey.KeyP),
                (bus, _) => bus.PublishAsync(new NavigateTo("/plans")))
            .Add(
                NavigateToWorktrees,
                "Go to worktrees",
                KeyBinding.CtrlOrCmd(JsKey.KeyW),
                (bus, _) => bus.PublishAsync(new NavigateTo("/worktrees")))
            .Add(
                NavigateToAgents,
                "Go to agents",
                KeyBinding.CtrlOrCmd(JsKey.KeyA),
                (bus, _) => bus.PublishAsync(new NavigateTo("/agents")))
            .Add(
                NavigateToRuns,
                "Go to runs",
                KeyBinding.CtrlOrCmd(JsKey.KeyR),
                (bus, _) => bus.PublishAsync(new NavigateTo("/runs")));
    }
}

/*
 * Turns a native menu item ID string into an action and runs it. The constructor builds a fixed
 * table that maps exact IDs to lambdas. HandleMenuItemClickAsync gets a handler from
 * ResolveHandler, which falls back to parsing per-session IDs through SessionMenuItems.TryParse
 * and binding them to HandleSessionActionAsync. Every path ends in a message published on the
 * shared message bus: navigation becomes a NavigateTo message and a dialog becomes a ShowDialog
 * message, so the dispatcher itself opens nothing.
 */
using Cerberus.Components.Agents;
using Cerberus.Components.Create.Commands;
using Cerberus.Components.Dialogs;
using Cerberus.Components.Infrastructure;
using Cerberus.Components.NativeMenu.Commands;
using Cerberus.Components.Plans.Commands;
using Cerberus.Components.Sessions;
using Cerberus.Components.Sessions.Commands;
using Cerberus.Components.Shared.Commands;
using Microsoft.Extensions.Logging;
using MudBlazor;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.NativeMenu;

/// <summary>
/// Maps native menu item identifiers to the commands that reach the existing
/// application handlers.
///
/// Dispatch only ever publishes messages or navigates; mutations stay in
/// command handlers.
/// </summary>
public sealed class NativeMenuCommandDispatcher : INativeMenuCommandDispatcher
{
    private readonly IMessageBus _messageBus;
    private readonly ILogger<NativeMenuCommandDispatcher> _logger;
    /// <summary>
    /// Built once in the constructor and never changed afterwards. Keys are matched with an ordinal
    /// comparer, so IDs are case-sensitive and "File.Save" would not resolve.
    /// </summary>
    private readonly IReadOnlyDictionary<string, Func<Task>> _handlers;

    public NativeMenuCommandDispatcher(IMessageBus messageBus, ILogger<NativeMenuCommandDispatcher> logger)
    {
        _messageBus = messageBus;
        _logger = logger;
        // Each lambda runs only when its menu item is clicked, so nothing is published here. Two
        // IDs, view.sessions and sessions.all, lead to the same /sessions route. help.license
        // opens settings with a "license" target instead of showing a dialog.
        _handlers = new Dictionary<string, Func<Task>>(StringComparer.Ordinal)
        {
            ["app.about"] = () => ShowDialogAsync<AboutDialog>("About Cerberus", MaxWidth.Small),
            ["app.settings"] = () => _messageBus.PublishAsync(OpenSettings.At()),
            ["app.checkForUpdates"] = () => _messageBus.PublishAsync(new CheckForUpdates()),

            ["file.openFolder"] = () => _messageBus.PublishAsync(new OpenFolder()),
            ["file.newRun"] = () => _messageBus.PublishAsync(new CreateRun()),
            ["file.newSession"] = () => _messageBus.PublishAsync(new CreateSession()),
            ["file.newPlan"] = () => _messageBus.PublishAsync(new CreatePlan()),
            ["file.newTask"] = () => _messageBus.PublishAsync(new CreateTask()),
            ["file.newWorktree"] = () => _messageBus.PublishAsync(new CreateWorktree()),
            ["file.save"] = () => _messageBus.PublishAsync(new SaveDocument()),
            ["file.reload"] = () => _messageBus.PublishAsync(new ReloadDocument()),
            ["file.generateTasks"] = () => _messageBus.PublishAsync(new GenerateTasksFromPlan()),

            ["view.dashboard"] = () => NavigateAsync("/dashboard"),
            ["view.runs"] = () => NavigateAsync("/runs"),
            ["view.sessions"] = () => NavigateAsync("/sessions"),
            ["view.tasks"] = () => NavigateAsync("/tasks"),
            ["view.plans"] = () => NavigateAsync("/plans"),
            ["view.worktrees"] = () => NavigateAsync("/worktrees"),
            ["view.agents"] = () => NavigateAsync("/agents"),
            ["view.workspace"] = () => NavigateAsync("/workspace"),
            ["view.renderedMarkdown"] = () => _messageBus.PublishAsync(new ToggleMarkdownView()),

            ["workspace.new"] = () => _messageBus.PublishAsync(new NewWorkspace()),
            ["workspace.open"] = () => _messageBus.PublishAsync(new ChooseWorkspace()),
            ["workspace.addFolder"] = () => _messageBus.PublishAsync(new AddFolderToWorkspace()),
            ["workspace.rename"] = () => _messageBus.PublishAsync(new RenameWorkspace()),
            ["workspace.close"] = () => _messageBus.PublishAsync(new CloseWorkspace()),

            ["sessions.all"] = () => NavigateAsync("/sessions"),

            ["help.reportIssue"] = () => ShowDialogAsync<ReportIssueDialog>("Report an Issue", MaxWidth.Small),
            ["help.license"] = () => _messageBus.PublishAsync(OpenSettings.At("license")),
        };
    }

    /// <summary>
    /// Never throws for an unknown ID or a failing handler. An unknown ID is logged as a warning
    /// and a failing handler as an error, and in both cases the method returns normally.
    /// </summary>
    public async Task HandleMenuItemClickAsync(string itemId)
    {
        var handler = ResolveHandler(itemId);
        if (handler is null)
        {
            _logger.LogWarning("Unhandled native menu item {ItemId}", itemId);
            return;
        }

        // The handler is invoked inside the try, so both exceptions thrown synchronously by a
        // lambda and faults of its returned task are caught.
        try
        {
            await handler();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Native menu item {ItemId} failed", itemId);
        }
    }

    /// <summary>
    /// Exact table entries are tried first; only when none matches is the ID treated as a session
    /// item, so a table key beginning with "session." would shadow parsing. Returns null when
    /// neither applies.
    /// </summary>
    private Func<Task>? ResolveHandler(string itemId)
    {
        if (_handlers.TryGetValue(itemId, out var handler))
        {
            return handler;
        }

        if (!SessionMenuItems.TryParse(itemId, out var sessionId, out var action))
        {
            return null;
        }

        // The parsed ID and action are captured in a new closure, so the caller runs session items
        // the same way as table entries.
        return () => HandleSessionActionAsync(sessionId, action);
    }

    /// <summary>
    /// Start and Resume both publish StartSession, while Open and ReviewAndLand navigate instead of
    /// publishing a session command. Any action value without an arm completes at once and does
    /// nothing.
    /// </summary>
    private Task HandleSessionActionAsync(Guid sessionId, SessionMenuAction action)
        => action switch
        {
            SessionMenuAction.Open => NavigateAsync(AgentRoutes.ForSession(sessionId)),
            SessionMenuAction.Start or SessionMenuAction.Resume => _messageBus.PublishAsync(new StartSession(sessionId)),
            SessionMenuAction.Pause => _messageBus.PublishAsync(new PauseSession(sessionId)),
            SessionMenuAction.AddTasks => _messageBus.PublishAsync(new AddTasksToSession(sessionId)),
            SessionMenuAction.ReviewAndLand => NavigateAsync(SessionRoutes.Land(sessionId)),
            SessionMenuAction.Delete => _messageBus.PublishAsync(new DeleteSession(sessionId)),
            _ => Task.CompletedTask,
        };

    private Task NavigateAsync(string route)
        => _messageBus.PublishAsync(new NavigateTo(route));

    /// <summary>
    /// FullWidth lets the dialog stretch up to the given MaxWidth, and the Escape key closes it.
    /// Only the dialog type travels in the message; whatever handles ShowDialog creates the
    /// instance.
    /// </summary>
    private Task ShowDialogAsync<TDialog>(string title, MaxWidth maxWidth)
    {
        var options = new DialogOptions
        {
            MaxWidth = maxWidth,
            FullWidth = true,
            CloseOnEscapeKey = true,
        };

        return _messageBus.PublishAsync(new ShowDialog(typeof(TDialog), title, options));
    }
}

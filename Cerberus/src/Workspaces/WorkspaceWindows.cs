/*
 * Provides the desktop's window actions for workspaces: raising the process that holds a
 * workspace's lock, raising this process's own window, and starting another instance of the
 * running executable for a workspace. The owner comes from `IWorkspaceLocks` as a process id and
 * is brought forward through Hermes. If raising this window fails, the error is only logged. If
 * starting a new instance fails, it is logged and also shown as an error notification on the
 * message bus.
 */
using Cerberus.Components.Workspaces;
using Cerberus.Core.Workspaces;
using Hermes;
using Mythetech.Framework.Infrastructure.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System.Diagnostics;

namespace Cerberus.Workspaces;

/// <summary>
/// Desktop implementation of <see cref="IWorkspaceWindows"/>. Activates the
/// owning process through Hermes' process activation and starts a new window
/// as a separate Cerberus process.
/// </summary>
internal sealed class WorkspaceWindows : IWorkspaceWindows
{
    private readonly IWorkspaceLocks _locks;
    private readonly IMessageBus _messageBus;
    private readonly ILogger<WorkspaceWindows> _logger;

    public WorkspaceWindows(IWorkspaceLocks locks, IMessageBus messageBus, ILogger<WorkspaceWindows> logger)
    {
        _locks = locks;
        _messageBus = messageBus;
        _logger = logger;
    }

    public bool TryActivateOwner(Guid workspaceId)
    {
        // A null owner means no process holds the workspace, and the caller gets false.
        var ownerPid = _locks.GetOwner(workspaceId);
        if (ownerPid is not { } pid)
        {
            return false;
        }

        // Returns true once the activation call returns; whether the window actually came forward
        // is not checked.
        HermesWindow.ActivateProcessWindow(pid);
        return true;
    }

    public void ActivateThisWindow()
    {
        try
        {
            HermesWindow.ActivateProcessWindow(Environment.ProcessId);
        }
        catch (Exception ex)
        {
            // Failing to raise the window is recoverable and never worth
            // surfacing to the user.
            _logger.LogWarning(ex, "Bringing this window forward failed");
        }
    }

    public async Task OpenInNewWindowAsync(Guid workspaceId)
    {
        try
        {
            // The `throw` inside the expression is caught by the handler below, so a missing
            // executable path ends in the same log entry and notification as a failed start.
            var startInfo = new ProcessStartInfo(
                Environment.ProcessPath ?? throw new InvalidOperationException("The path of the running Cerberus could not be found"))
            {
                UseShellExecute = false
            };

            // Each space-separated piece becomes its own argument, so values from `ArgumentsFor`
            // must not contain spaces.
            foreach (var argument in StartupWorkspace.ArgumentsFor(workspaceId).Split(' '))
            {
                startInfo.ArgumentList.Add(argument);
            }

            // `using` releases only this `Process` handle; the started instance keeps running, and
            // the method does not wait for it.
            using var process = Process.Start(startInfo);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "A new window could not be started for workspace {WorkspaceId}", workspaceId);
            await _messageBus.PublishAsync(new AddNotification("The new window could not be opened.", Severity.Error));
        }
    }
}

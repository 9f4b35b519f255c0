/*
 * Holds the open workspace's run list and re-reads it from the run service whenever any subscribed
 * message-bus event arrives, raising StateChanged after each successful read. Reads are coalesced:
 * a request made while a read is running only sets a flag, and the running loop reads once more
 * instead of a second read starting in parallel. A workspace switch clears the list first, and a
 * read that completes after the workspace changed is thrown away and repeated.
 */
using Cerberus.Core.Landing.Events;
using Cerberus.Core.Runs;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Tasks.Events;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Workspaces.Events;
using Microsoft.Extensions.Logging;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Runs;

/// <summary>
/// Current workspace's run list, kept live. Anything that changes sessions, tasks,
/// agent activity, the landing agent or the open workspace gets the list re-read.
/// </summary>
public sealed class RunsState(
    IRunService runService,
    IWorkspaceService workspaces,
    ILogger<RunsState> logger) :
    IConsumer<SessionsChangedEvent>,
    IConsumer<TaskUpdatedEvent>,
    IConsumer<TaskDeletedEvent>,
    IConsumer<AgentStateChangedEvent>,
    IConsumer<AgentAttentionEvent>,
    IConsumer<AgentAttentionClearedEvent>,
    IConsumer<LandingChangedEvent>,
    IConsumer<WorkspaceChangedEvent>
{
    /// <summary>
    /// Guards _loading and _loadAgain, which together decide which caller owns the read loop.
    /// </summary>
    private readonly Lock _sync = new();
    private bool _loading;
    private bool _loadAgain;

    public IReadOnlyList<RunSummary> Runs { get; private set; } = Array.Empty<RunSummary>();

    /// <summary>False until the first list for the current workspace has loaded.</summary>
    public bool HasLoaded { get; private set; }

    public event Action? StateChanged;

    /// <summary>
    /// A caller arriving mid-read returns at once, before fresh data exists; the loop owner keeps
    /// reading until a pass finishes with no new request, so a burst of events costs at most one
    /// extra read.
    /// </summary>
    public async Task LoadAsync()
    {
        lock (_sync)
        {
            if (_loading)
            {
                _loadAgain = true;
                return;
            }

            _loading = true;
        }

        try
        {
            do
            {
                await LoadOnceAsync();
                lock (_sync)
                {
                    if (!_loadAgain)
                    {
                        _loading = false;
                        return;
                    }

                    _loadAgain = false;
                }
            } while (true);
        }
        catch
        {
            // Reached only by exceptions escaping LoadOnceAsync, such as from a StateChanged
            // handler; both flags reset so a later call can start again, and pending requests are
            // dropped.
            lock (_sync)
            {
                _loading = false;
                _loadAgain = false;
            }
            throw;
        }
    }

    private async Task LoadOnceAsync()
    {
        // With no open workspace the previous list and HasLoaded stay as they are and nobody is
        // notified.
        if (!workspaces.HasOpenWorkspace)
            return;

        Guid? before = workspaces.CurrentWorkspace?.Id;
        try
        {
            var runs = await runService.GetRunsAsync();
            var current = workspaces.CurrentWorkspace;
            // Example: a read starts in workspace A and B is opened before it returns; the ids
            // differ, A's runs are discarded, and _loadAgain makes LoadAsync read again for B.
            if ((current?.Id) != before)
            {
                // The workspace switched while we were reading.
                lock (_sync)
                    _loadAgain = true;
                return;
            }

            Runs = runs;
            HasLoaded = true;
        }
        catch (Exception ex)
        {
            // Service errors are logged and swallowed, keeping the last list and skipping the
            // notification.
            logger.LogError(ex, "The runs could not be loaded");
            return;
        }

        NotifyStateChanged();
    }

    private void NotifyStateChanged() => StateChanged?.Invoke();

    Task IConsumer<SessionsChangedEvent>.Consume(SessionsChangedEvent message) => LoadAsync();
    Task IConsumer<TaskUpdatedEvent>.Consume(TaskUpdatedEvent message) => LoadAsync();
    Task IConsumer<TaskDeletedEvent>.Consume(TaskDeletedEvent message) => LoadAsync();
    Task IConsumer<AgentStateChangedEvent>.Consume(AgentStateChangedEvent message) => LoadAsync();
    Task IConsumer<AgentAttentionEvent>.Consume(AgentAttentionEvent message) => LoadAsync();
    Task IConsumer<AgentAttentionClearedEvent>.Consume(AgentAttentionClearedEvent message) => LoadAsync();
    Task IConsumer<LandingChangedEvent>.Consume(LandingChangedEvent message) => LoadAsync();

    async Task IConsumer<WorkspaceChangedEvent>.Consume(WorkspaceChangedEvent message)
    {
        // Clearing before reloading lets listeners show an empty, not-yet-loaded state instead of
        // the previous workspace's runs during the read.
        Runs = Array.Empty<RunSummary>();
        HasLoaded = false;
        NotifyStateChanged();
        await LoadAsync();
    }
}

using System.Threading.Channels;
using Cerberus.Core.Agents;
using Cerberus.Core.Plans;
using Cerberus.Core.Runs.Events;
using Cerberus.Core.Sessions;
using Cerberus.Core.Workspaces;
using Cerberus.Core.Workspaces.Events;
using Microsoft.Extensions.Logging;
using Mythetech.Agents.Models;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Settings;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus.Core.Runs.Inbox.Services;

/// <summary>
/// The mailbox's arrival bell.
///
/// Nothing here is an answer to a single write. A request is answered by whatever scans, so it is
/// answered when the app opens, when its workspace opens afterwards, or when a write arrives late
/// on some filesystems. RemoveExpired is how a request that never gets noticed is eventually taken
/// away.
/// </summary>
public sealed class DispatchInboxWatcher(
    IDispatchInbox inbox,
    IRunService runs,
    IWorkspaceService workspaces,
    ISettingsProvider settings,
    IMessageBus bus,
    Storage.StoragePaths paths,
    ISmokeTestContext smoke,
    ILogger<DispatchInboxWatcher> logger) : IAsyncInitializationHook, IConsumer<WorkspaceChangedEvent>, IAsyncDisposable
{
    internal static readonly TimeSpan Expiry = TimeSpan.FromMinutes(10);

    // One scan in flight at a time. Startup, the watcher and a workspace change ask for one
    // together; a rename into an already being-scanned folder shows up between two passes.
    private readonly SemaphoreSlim _scanning = new(1, 1);
    /// <summary>
    /// Capacity one with DropWrite coalesces a burst of events into at most one pending scan; since
    /// each scan reads the whole folder, dropped signals lose nothing.
    /// </summary>
    private readonly Channel<bool> _signals = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropWrite });
    private readonly CancellationTokenSource _stopping = new();

    private FileSystemWatcher? _watcher;
    private Task _loop = Task.CompletedTask;
    private bool _started;
    private int _disposed;

    public int Order => 720;

    public string Name => "Dispatch inbox";

    public Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        // Skipped in smoke tests, and a second call never adds a second watcher or loop.
        if (smoke.IsEnabled || _started)
        {
            return Task.CompletedTask;
        }

        _started = true;
        inbox.EnsureFolders();

        // Only requests/ is watched; results and claims written by the app itself raise nothing.
        _watcher = new FileSystemWatcher(Path.Combine(paths.DispatchInbox, "requests"));
        _watcher.Created += (_, _) => Signal();
        // Renamed matters because requests arrive by renaming a .tmp into place, which may raise
        // no Created for the .json name.
        _watcher.Renamed += (_, _) => Signal();
        _watcher.Error += (_, e) =>
        {
            logger.LogWarning(e.GetException(), "The dispatch inbox watcher lost events; rescanning.");
            Signal();
        };
        _watcher.EnableRaisingEvents = true;

        _loop = RunLoopAsync(_stopping.Token);

        // A request left by a run that outlived the app.
        if (workspaces.HasOpenWorkspace)
        {
            Signal();
        }

        return Task.CompletedTask;
    }

    // Opening a workspace is what a request's workspace_id can point at, so it is when a request
    // waiting for it becomes answerable.
    public Task Consume(WorkspaceChangedEvent message)
    {
        if (message.WorkspaceId is not null)
        {
            Signal();
        }

        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
        {
            return;
        }

        // Disposing the watcher first stops new signals before the loop is cancelled and awaited.
        _watcher?.Dispose();
        await _stopping.CancelAsync();
        try
        {
            await _loop;
        }
        catch (OperationCanceledException)
        {
        }

        _stopping.Dispose();
        // Disposed only after the loop has ended, so no scan still holds or waits on it.
        _scanning.Dispose();
    }

    private void Signal() => _signals.Writer.TryWrite(true);

    private async Task RunLoopAsync(CancellationToken ct)
    {
        try
        {
            await foreach (bool _ in _signals.Reader.ReadAllAsync(ct))
            {
                try
                {
                    await ScanAsync(ct);
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    // One bad request never takes the rest of the mailbox down with it.
                    logger.LogError(e, "Scanning the dispatch inbox failed.");
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    internal async Task ScanAsync(CancellationToken ct = default)
    {
        await _scanning.WaitAsync(ct);
        try
        {
            // Expiry runs even with no workspace open, so requests for workspaces that never open
            // are still removed.
            inbox.RemoveExpired(Expiry);

            Workspace? workspace = workspaces.CurrentWorkspace;
            if (workspace is null)
            {
                return;
            }

            foreach (var request in await inbox.PendingAsync(ct))
            {
                // A request of another version, or for another workspace, is left where it is.
                if (request.Version != DispatchRequest.CurrentVersion || request.WorkspaceId != workspace.Id)
                {
                    continue;
                }

                // The rename is the decision: a later scan finds nothing to claim and so answers nothing.
                if (!inbox.TryClaim(request.Id))
                {
                    continue;
                }

                DispatchResult result;
                try
                {
                    result = await HandleAsync(request, workspace, ct);
                }
                catch (RunRefusedException e)
                {
                    // A refusal's message is meant for the agent and goes back as is; other
                    // failures get a generic message and the detail goes to the log.
                    result = Refused(e.Message);
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    logger.LogError(e, "Dispatching request {RequestId} failed.", request.Id);
                    result = Refused("The run could not start. See the log for details.");
                }

                try
                {
                    await inbox.WriteResultAsync(request.Id, result, ct);
                }
                catch (Exception e) when (!ct.IsCancellationRequested)
                {
                    // An answer that cannot be written is a run that was started, and an agent
                    // that times out thinking it was not.
                    logger.LogError(e, "Answering request {RequestId} failed.", request.Id);
                }
            }
        }
        finally
        {
            _scanning.Release();
        }
    }

    private async Task<DispatchResult> HandleAsync(
        DispatchRequest request,
        Workspace workspace,
        CancellationToken ct)
    {
        // Paths compare case-insensitively on every platform, so two repos differing only in case
        // match whichever is listed first.
        var project = workspace.Projects.FirstOrDefault(p =>
            string.Equals(p.Path, request.RepoPath, StringComparison.OrdinalIgnoreCase));

        // Named, so an agent that sent the wrong path is told that, not just that it got nothing.
        if (project is null)
        {
            return Refused("That repo is not in the open workspace.");
        }

        // A plan starts no run here: it is handed on as a seed.
        if (request.Plan)
        {
            var seed = PlanSeed.FromInstruction(workspace.Id, request.Instruction);
            await bus.PublishAsync(new PlanRequested(seed));
            return new DispatchResult(true, null, seed.Title, workspace.Name, null);
        }

        // Resolved to this install's own models rather than accepted as given.
        AgentModel? model = null;
        if (!string.IsNullOrWhiteSpace(request.Model))
        {
            AgentModelChain chain = settings.GetSettings<AgentSettings>()?.GetAgentChain()
                ?? AgentSettings.DefaultAgentChain;
            model = RunModelArgument.Resolve(request.Model, chain);
            if (model is null)
            {
                return Refused($"No model named {request.Model}.");
            }
        }

        AgentEffort? effort = null;
        if (!string.IsNullOrWhiteSpace(request.Effort))
        {
            // IsDefined rejects numeric strings such as "7" that TryParse accepts for values with
            // no named member.
            if (!Enum.TryParse(request.Effort.Trim(), ignoreCase: true, out AgentEffort parsed)
                || !Enum.IsDefined(parsed))
            {
                return Refused($"No effort level named {request.Effort}.");
            }

            effort = parsed;
        }

        Session session = await runs.DispatchAsync(
            new RunRequest(project.Id, request.Instruction, request.BaseBranch, model, effort),
            ct);

        return new DispatchResult(true, session.Id, session.Name, workspace.Name, null);
    }

    private static DispatchResult Refused(string error) => new(false, null, null, null, error);
}

using Cerberus.Core.Landing;

namespace Cerberus.Core.Sessions;

/// <summary>
/// Owns sessions and runs and their task lists; each change is a load and a save of the stored
/// sessions.
/// </summary>
public interface ISessionManager
{
    /// <summary>
    /// An interactive session; a run comes from CreateRunAsync instead.
    /// </summary>
    Task<Session> CreateSessionAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Creates a session that will be sent to planning when it finishes.
    ///
    /// Opens a working directory to check out what the agent would start from — without
    /// that there is no revision to branch from and no baseline to compare against, which
    /// is the whole point of the seed. The one interactive tab still runs, so the work
    /// looks no different from any other session.
    /// </summary>
    Task<Session> CreateRunAsync(string name, CancellationToken ct = default);

    /// <summary>
    /// Sends a run back to its agent.
    ///
    /// Approval is never silently reused, which is what makes this different from a retry:
    /// the same run with the same identity and lineage is missing its interactive terminal
    /// and its finish-time evidence, and finishing that automatically again would ship work
    /// that was already landed. Ordinary startup recovery never claims a Completed run; the
    /// pipeline here is the one path that does.
    /// </summary>
    Task ReopenRunAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// Records that a run has been taken to a plan.
    ///
    /// Run manipulations check for this before they act: sending a promoted run back to
    /// its agent would reinstate a second authority over work the plan now owns.
    /// </summary>
    Task MarkPromotedAsync(Guid sessionId, CancellationToken ct = default);

    /// <summary>
    /// One load and one save per task; prefer AddTasksToSessionAsync for several.
    /// </summary>
    Task AddTaskToSessionAsync(Guid sessionId, Guid taskId, CancellationToken ct = default);
    /// <summary>
    /// One load and one save per task; prefer RemoveTasksFromSessionAsync for several.
    /// </summary>
    Task RemoveTaskFromSessionAsync(Guid sessionId, Guid taskId, CancellationToken ct = default);

    /// <summary>
    /// Adds several tasks in one load and one save, rather than one of each per task.
    /// </summary>
    Task<int> AddTasksToSessionAsync(Guid sessionId, IEnumerable<Guid> taskIds, CancellationToken ct = default);

    /// <summary>
    /// Removes several tasks in one load and one save.
    ///
    /// Deleting a session used to remove each of its tasks in turn, so a session of fifty
    /// wrote the sessions file fifty times.
    /// </summary>
    Task<int> RemoveTasksFromSessionAsync(Guid sessionId, IEnumerable<Guid> taskIds, CancellationToken ct = default);
    /// <summary>
    /// agentCount is how many agents to start and defaults to one.
    /// </summary>
    Task StartSessionAsync(Guid sessionId, int agentCount = 1, CancellationToken ct = default);
    /// <summary>
    /// Stopping leaves the session and its tasks in place; DeleteSessionAsync removes them.
    /// </summary>
    Task StopSessionAsync(Guid sessionId, CancellationToken ct = default);
    /// <summary>
    /// Worktrees are kept unless deleteWorktrees is true.
    /// </summary>
    Task DeleteSessionAsync(Guid sessionId, bool deleteWorktrees = false, CancellationToken ct = default);

    /// <summary>
    /// Reads the in-memory cache, so it can miss changes another window made until
    /// LoadSessionsAsync runs.
    /// </summary>
    Session? GetSession(Guid id);
    /// <summary>
    /// Same cache as GetSession; no storage read.
    /// </summary>
    IReadOnlyList<Session> GetSessions();

    /// <summary>Reloads from storage — picks up sessions another window or process changed,
    /// which the controller's cache otherwise never sees.</summary>
    Task LoadSessionsAsync(CancellationToken ct = default);
    /// <summary>
    /// Links an agent to a session; the agent is created elsewhere.
    /// </summary>
    Task AddAgentAsync(Guid sessionId, Guid agentId);
    /// <summary>
    /// Marks the session Completed; what happens to its tasks is up to the caller.
    /// </summary>
    Task CompleteSessionAsync(Guid sessionId);

    /// <summary>
    /// Records what a run did to one of its repositories. Computed once, when the shipped
    /// outcome is recorded, so it stays describable even after the run's worktree has been
    /// deleted.
    /// </summary>
    Task RecordLandingAsync(Guid sessionId, Guid projectId, SessionLanding landing);

    /// <summary>
    /// Replaces the session's recorded push defaults for a repository with a branch the user
    /// entered by hand. Validated before touching the remote, in
    /// the same session as the fetch — the name never reaches a URL or a ref spec.
    /// Unknown, non-git, detached and shared bases are refused; the reason is the single
    /// user-visible message for each.
    /// </summary>
    Task SetBaseBranchAsync(Guid sessionId, Guid projectId, string baseBranch, CancellationToken ct = default);
}

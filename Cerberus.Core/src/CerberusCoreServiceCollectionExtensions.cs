/*
 * Registers the Core services in the host's dependency injection container, nearly all as
 * singletons, so every part of the program that asks for one of these interfaces shares one
 * instance, and its state, for the life of the process. The host calls AddCerberusCore once at
 * startup, next to its own registrations. Order inside the method matters only where one interface
 * gets several registrations or TryAdd is used. Everything else could be listed in any order,
 * because the container builds each service the first time it is resolved.
 */
using Cerberus.Core.Agents;
using Cerberus.Core.Diffs;
using Cerberus.Core.Diffs.Services;
using Cerberus.Core.Editor;
using Cerberus.Core.Editor.Services;
using Cerberus.Core.Landing;
using Cerberus.Core.Landing.Services;
using Cerberus.Core.Licensing;
using Cerberus.Core.Licensing.Services;
using Cerberus.Core.ModelRoles;
using Cerberus.Core.ModelRoles.Services;
using Cerberus.Core.Notifications.Services;
using Cerberus.Core.Orchestration;
using Cerberus.Core.Orchestration.Services;
using Cerberus.Core.Persistence;
using Cerberus.Core.Plans;
using Cerberus.Core.Plans.Services;
using Cerberus.Core.Projects;
using Cerberus.Core.Projects.Services;
using Cerberus.Core.Runs;
using Cerberus.Core.Runs.Inbox;
using Cerberus.Core.Runs.Inbox.Services;
using Cerberus.Core.Runs.Services;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Services;
using Cerberus.Core.Storage;
using Cerberus.Core.Storage.Services;
using Cerberus.Core.Tasks;
using Cerberus.Core.Tasks.Services;
using Cerberus.Core.Terminals;
using Cerberus.Core.Terminals.Services;
using Cerberus.Core.Verify;
using Cerberus.Core.Verify.Services;
using Cerberus.Core.Worktrees;
using Cerberus.Core.Worktrees.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mythetech.Agents.ChatClients;
using Mythetech.Framework.Infrastructure.Initialization;
using Mythetech.Framework.Infrastructure.MessageBus;
using Mythetech.Framework.Infrastructure.Smoke;

namespace Cerberus.Core;

public static class CerberusCoreServiceCollectionExtensions
{
    /// <summary>
    /// The Core services. Program.cs forwards the interfaces of the concrete SessionService,
    /// SessionOrchestrator, PlanningTools, WindowFocusTracker and DispatchInboxWatcher registered
    /// here; the host registers the notifier, the diagnostics switches and the license section.
    /// </summary>
    public static IServiceCollection AddCerberusCore(this IServiceCollection services, IConfiguration configuration)
    {
        // Storage: one root, from CERBERUS_HOME or ~/.cerberus.
        services.AddSingleton(_ => StorageOptions.Default(Environment.GetEnvironmentVariable(StorageOptions.EnvironmentVariable) ?? ""));
        // The StorageOptions factory above runs on first resolve, not at registration, so the
        // environment variable is read then. When the variable is unset, StorageOptions.Default
        // receives an empty string, never null.
        services.AddSingleton<StoragePaths>();
        services.AddSingleton<IStorageVersionGate, StorageVersionGate>();

        // Persistence
        services.AddSingleton<IWorkspaceRepository, WorkspaceRepository>();
        services.AddSingleton<ITaskRepository, TaskRepository>();
        services.AddSingleton<ITaskHistoryRepository, TaskHistoryRepository>();
        services.AddSingleton<ISessionRepository, SessionRepository>();
        services.AddSingleton<IAgentSessionRepository, AgentSessionRepository>();
        services.AddSingleton<IWorktreeRepository, WorktreeRepository>();
        services.AddSingleton<IRepoCheckRepository, RepoCheckRepository>();
        services.AddSingleton<ICheckResultRepository, CheckResultRepository>();
        // ISmokeCheck collects several registrations: this one, PtyNativeSmokeCheck below and the
        // host's ScriptsSmokeCheck. A consumer of IEnumerable<ISmokeCheck> gets all of them, while
        // a request for a single ISmokeCheck gets only the last one registered.
        services.AddSingleton<ISmokeCheck, DatabaseSmokeCheck>();

        services.AddSingleton<IProjectService, ProjectService>();

        // Tasks and plans
        services.AddSingleton<ITaskService, TaskService>();
        services.AddSingleton<TaskFileWatcherService>();
        services.AddSingleton<IPlanService, PlanService>();
        services.AddSingleton<IPlanTaskGenerator, PlanTaskGenerator>();
        services.AddSingleton<PlanFileWatcherService>();

        // Sessions and orchestration
        services.AddSingleton<ISessionManager, SessionManager>();
        services.AddConsumer<SessionService>();
        services.AddConsumer<SessionOrchestrator>();
        services.AddSingleton<ISessionBranches, SessionBranches>();
        services.AddSingleton<ITaskReviewer, TaskReviewer>();
        services.AddConsumer<FinishTaskHandler>();
        services.AddConsumer<NeedsPlanningHandler>();

        // Runs
        services.AddSingleton<IRunService, RunService>();
        services.AddSingleton<IDispatchInbox, DispatchInbox>();
        services.AddConsumer<DispatchInboxWatcher>();

        // Landing: GitHub through gh first, then the browser for any known host.
        services.AddSingleton<ILandingService, LandingService>();
        services.AddSingleton<ILandingGit, LandingGit>();
        // Both hosts stay registered. A consumer of IEnumerable<IGitHost> sees GitHubHost before
        // BrowserGitHost, so swapping these two lines changes that order, and a plain IGitHost
        // resolves to BrowserGitHost alone.
        services.AddSingleton<IGitHost, GitHubHost>();
        services.AddSingleton<IGitHost, BrowserGitHost>();

        services.AddSingleton<IDiffService, DiffService>();
        services.AddSingleton<IEditorLauncher, EditorLauncher>();

        // Worktrees and checks
        services.AddSingleton<IWorktreeService, WorktreeService>();
        services.AddSingleton<ICheckService, CheckService>();
        services.AddSingleton<ICheckRunner, CheckRunner>();

        // Terminals
        services.AddSingleton<IPtyTerminalService, PtyTerminalService>();
        services.AddSingleton<ITerminalHost, TerminalHost>();
        services.AddSingleton<PlanningTools>();
        services.AddSingleton<IPlanningPreprompts, PlanningPreprompts>();
        services.AddSingleton<IClaudeTranscripts, ClaudeTranscripts>();
        services.AddSingleton<ISmokeCheck, PtyNativeSmokeCheck>();

        // Notifications
        services.AddSingleton<WindowFocusTracker>();
        services.AddConsumer<AgentAttentionNotifier>();
        services.AddConsumer<RunFinishedNotifier>();

        // Licensing
        services.Configure<LicensingOptions>(configuration.GetSection(LicensingOptions.SectionName));
        // TryAdd keeps any registration of this type made before AddCerberusCore runs and then
        // skips this one, so the host can supply its own product value by registering it first.
        services.TryAddSingleton(CerberusLicense.Product);
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<LicenseRefresher>();
        services.AddSingleton<IAgentLimit, LicenseAgentLimit>();
        services.AddAsyncInitializationHook<LicenseStartupHook>();

        // Model roles
        services.AddSingleton<IApiKeyStore, ApiKeyStore>();
        services.AddSingleton<IModelRoles, ModelRoleResolver>();
        services.AddSingleton<IProviderStatuses, ProviderStatuses>();
        services.AddSingleton<IAgentProviderConfiguration, CerberusProviderConfiguration>();
        services.AddAsyncInitializationHook<ProviderSettingsMigrationHook>();

        // Returns the same collection so the host can chain further registrations.
        return services;
    }
}

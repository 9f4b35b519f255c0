/*
 * Shows the open workspace's top-level sessions and re-reads them whenever a SessionsChangedEvent
 * arrives through the message bus it consumes. When no workspace is open, initialization redirects
 * to the root and loads nothing. RefreshData takes two snapshots: sessions from SessionManager,
 * filtered by SessionKinds.OnlySessions, and agent sessions from SessionService. Per-session agent
 * counts are computed from the second snapshot. Creating a session through the dialog, or
 * receiving a bus event, reloads both snapshots and re-renders.
 */
using Cerberus.Components.Dialogs;
using Cerberus.Components.Shared;
using Cerberus.Components.Theme;
using Cerberus.Core.Sessions;
using Cerberus.Core.Sessions.Events;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Badge;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Pages;

public partial class Sessions : ComponentConsumer<SessionsChangedEvent>
{
    [Inject]
    private IDialogService DialogService { get; set; } = null!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = null!;

    [Inject]
    private ISessionService SessionService { get; set; } = null!;
    
    [Inject] 
    private ISessionManager SessionManager { get; set; } = null!;

    [Inject] 
    private IWorkspaceService WorkspaceService { get; set; } = null!;

    /// <summary>
    /// Both lists start empty, so rendering before or without RefreshData shows no rows instead of
    /// failing on null.
    /// </summary>
    private IReadOnlyList<Session> _sessions = Array.Empty<Session>();
    private IReadOnlyList<AgentSession> _agents = Array.Empty<AgentSession>();

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // Returning here skips RefreshData, so the lists stay empty while the redirect happens.
        if (!WorkspaceService.HasOpenWorkspace)
        {
            NavigationManager.NavigateTo("/", forceLoad: false);
            return;
        }

        RefreshData();
    }

    private IReadOnlyList<string> RepoNamesFor(Session session)
    {
        var projects = WorkspaceService.CurrentWorkspace?.Projects
                       ?? new System.Collections.Generic.List<Cerberus.Core.Workspaces.WorkspaceProject>();
        // Repo names are shown only with two or more projects; a missing workspace falls back to
        // an empty project list, so zero or one project gives an empty result.
        return projects.Count <= 1 ? System.Array.Empty<string>() : SessionRepoNames.Of(session, projects);
    }

    private void RefreshData()
    {
        // Only top-level user sessions live on this page.
        var all = new List<Session>();
        all.AddRange(SessionKinds.OnlySessions(SessionManager.GetSessions()));
        _sessions = all;
        _agents = SessionService.GetSessions();
    }

    private int GetAgentCount(Guid sessionId)
    {
        // Scans the agent snapshot on every call, so counts stay stale until RefreshData runs
        // again.
        return _agents.Count(a => a.SessionId == sessionId);
    }

    private void NavigateToSession(Guid sessionId)
    {
        NavigationManager.NavigateTo($"/sessions/{sessionId}");
    }

    private async Task OpenNewSessionDialogAsync()
    {
        var options = new DialogOptions
        {
            MaxWidth = MaxWidth.Small,
            FullWidth = true
        };

        var dialog = await DialogService.ShowAsync<NewSessionDialog>("New Session", options);
        var result = await dialog.Result;

        // A null result, a cancel, or data that is not a Session leaves the list as it was.
        if (result != null && !result.Canceled && result.Data is Session)
        {
            // Dialog already created the session - just refresh the list
            RefreshData();
            StateHasChanged();
        }
    }

    private static string GetStatusIcon(SessionStatus status) => status switch
    {
        SessionStatus.Created => CerberusIcons.Sessions,
        SessionStatus.Running => CerberusIcons.Running,
        SessionStatus.Paused => CerberusIcons.Idle,
        SessionStatus.Completed => CerberusIcons.Completed,
        SessionStatus.Landed => CerberusIcons.Land,
        SessionStatus.Failed => CerberusIcons.Error,
        _ => CerberusIcons.Sessions
    };

    private static Color GetStatusColor(SessionStatus status) => status switch
    {
        SessionStatus.Created => Color.Default,
        SessionStatus.Running => Color.Success,
        SessionStatus.Paused => Color.Warning,
        SessionStatus.Completed => Color.Info,
        SessionStatus.Landed => Color.Success,
        SessionStatus.Failed => Color.Error,
        _ => Color.Default
    };

    protected override Task Consume(SessionsChangedEvent message, CancellationToken ct)
    {
        // Reloads both snapshots and re-renders, so changes made elsewhere appear without the user
        // navigating away.
        RefreshData();
        StateHasChanged();
        return Task.CompletedTask;
    }
}

/*
 * Builds the application's side navigation drawer in code by handing a framework AppContextDrawer
 * the open state, active panel and three render fragments for its icon bar header, panel list and
 * footer. Those fragments read the component's current parameters each time they run, so lists of
 * sessions, tasks, plans and agents passed in by the parent show up on the next render. Section
 * panels mostly host their own components, while the Plans, Tasks and Sessions panels build a
 * shared layout of an "All" link button, then a short list or a hint text when empty. Selections
 * are reported to the parent through event callbacks, except session list clicks, which navigate
 * directly.
 */
using Cerberus.Components.Agents;
using Cerberus.Components.Plans;
using Cerberus.Components.Runs;
using Cerberus.Components.Sessions;
using Cerberus.Components.Tasks;
using Cerberus.Components.Theme;
using Cerberus.Components.Worktrees;
using Cerberus.Components.Workspaces;
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Worktrees;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mythetech.Framework.Components.AppContextDrawer;
using Mythetech.Framework.Components.Buttons;
using MudBlazor;

namespace Cerberus.Components.Shell;

public class CerberusAppDrawer : ComponentBase
{
    /// <summary>
    /// One CSS class name is given to every ContextPanelItem below, so the whole drawer marks its
    /// active route with the same style.
    /// </summary>
    private const string ActiveRouteClass = "cerberus-page-active";

    /// <summary>
    /// Paired with IsOpenChanged in the usual Blazor two-way binding shape; the drawer never
    /// assigns IsOpen itself and relies on the parent to store the new value and re-render it.
    /// </summary>
    [Parameter] public bool IsOpen { get; set; }
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }

    /// <summary>
    /// Passed straight through to AppContextDrawer with its change callback, so which panel is
    /// expanded is owned by the parent, not kept here.
    /// </summary>
    [Parameter] public string? ActivePanelId { get; set; }
    [Parameter] public EventCallback<string?> ActivePanelIdChanged { get; set; }

    [Parameter] public bool HasOpenWorkspace { get; set; }
    [Parameter] public EventCallback OnOpenSettings { get; set; }
    [Parameter] public EventCallback<AgentSession> OnAgentSelected { get; set; }
    [Parameter] public EventCallback<CerberusTask> OnTaskSelected { get; set; }
    [Parameter] public EventCallback<CerberusPlan> OnPlanSelected { get; set; }
    [Parameter] public EventCallback<Worktree> OnDeleteWorktree { get; set; }

    /// <summary>
    /// Each list defaults to an empty array so the Count checks and foreach loops below work before
    /// the parent supplies data; a parent that binds an explicit null would still reach them as
    /// null.
    /// </summary>
    [Parameter] public IReadOnlyList<Session> Sessions { get; set; } = Array.Empty<Session>();
    [Parameter] public IReadOnlyList<CerberusTask> Tasks { get; set; } = Array.Empty<CerberusTask>();
    [Parameter] public IReadOnlyList<CerberusTask> ImportantTasks { get; set; } = Array.Empty<CerberusTask>();
    [Parameter] public IReadOnlyList<CerberusPlan> Plans { get; set; } = Array.Empty<CerberusPlan>();
    [Parameter] public IReadOnlyList<AgentSession> Agents { get; set; } = Array.Empty<AgentSession>();

    [Inject] private NavigationManager NavigationManager { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers across this file are fixed literals per call site so Blazor's diff can
        // match the same frames from one render to the next; the fragments are passed as delegates
        // and run later inside the drawer.
        builder.OpenComponent<AppContextDrawer>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "IsOpenChanged", IsOpenChanged);
        builder.AddComponentParameter(3, "ActivePanelId", ActivePanelId);
        builder.AddComponentParameter(4, "ActivePanelIdChanged", ActivePanelIdChanged);
        builder.AddComponentParameter(5, "ShowPluginPanels", true);
        builder.AddAttribute(6, "IconBarHeader", (RenderFragment)RenderIconBarHeader);
        builder.AddAttribute(11, "PanelNavContent", (RenderFragment)RenderPanelNav);
        builder.AddAttribute(170, "PanelFooterContent", (RenderFragment)RenderPanelFooter);
        builder.CloseComponent();
    }

    private void RenderIconBarHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CreateMenuButton>(7);
        // Creating items is disabled until a workspace is open, so the button stays visible but
        // inert with no workspace.
        builder.AddComponentParameter(8, "Disabled", !HasOpenWorkspace);
        builder.CloseComponent();

        builder.OpenComponent<HomeNavButton>(10);
        builder.CloseComponent();
    }

    private void RenderPanelNav(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ContextPanelItem>(12);
        builder.AddComponentParameter(13, "Id", "agents");
        builder.AddComponentParameter(14, "RoutePrefix", "/agents");
        builder.AddComponentParameter(15, "Icon", CerberusIcons.Agent);
        builder.AddComponentParameter(16, "Title", "Agents");
        builder.AddComponentParameter(17, "ActiveRouteClass", ActiveRouteClass);
        // The Agents panel shows only a hint; agent lists appear inside each session's panel
        // further down, filtered by SessionAgents.
        builder.AddAttribute(18, "PanelContent", (RenderFragment)(panel => RenderHint(panel, "Every running agent, side by side")));
        builder.CloseComponent();

        builder.OpenComponent<ContextPanelItem>(25);
        builder.AddComponentParameter(26, "Id", "runs");
        builder.AddComponentParameter(27, "RoutePrefix", "/runs");
        builder.AddComponentParameter(28, "Icon", CerberusIcons.Run);
        builder.AddComponentParameter(29, "Title", "Runs");
        builder.AddComponentParameter(30, "ActiveRouteClass", ActiveRouteClass);
        builder.AddAttribute(31, "PanelContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<RunsPanel>(32);
            panel.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(34);
        builder.AddComponentParameter(35, "DividerType", DividerType.Middle);
        builder.AddComponentParameter(36, "Class", "my-2 cerberus-drawer-divider");
        builder.CloseComponent();

        builder.OpenComponent<ContextPanelItem>(38);
        builder.AddComponentParameter(39, "Id", "plans");
        builder.AddComponentParameter(40, "RoutePrefix", "/plans");
        builder.AddComponentParameter(41, "Icon", CerberusIcons.Plan);
        builder.AddComponentParameter(42, "Title", "Plans");
        builder.AddComponentParameter(43, "ActiveRouteClass", ActiveRouteClass);
        builder.AddAttribute(44, "PanelContent", (RenderFragment)RenderPlansPanel);
        builder.CloseComponent();

        builder.OpenComponent<ContextPanelItem>(70);
        builder.AddComponentParameter(71, "Id", "tasks");
        builder.AddComponentParameter(72, "RoutePrefix", "/tasks");
        builder.AddComponentParameter(73, "Icon", CerberusIcons.Task);
        builder.AddComponentParameter(74, "Title", "Tasks");
        builder.AddComponentParameter(75, "ActiveRouteClass", ActiveRouteClass);
        builder.AddAttribute(76, "PanelContent", (RenderFragment)RenderTasksPanel);
        builder.CloseComponent();

        builder.OpenComponent<ContextPanelItem>(102);
        builder.AddComponentParameter(103, "Id", "worktrees");
        builder.AddComponentParameter(104, "RoutePrefix", "/worktrees");
        builder.AddComponentParameter(105, "Icon", CerberusIcons.Worktree);
        builder.AddComponentParameter(106, "Title", "Worktrees");
        builder.AddComponentParameter(107, "ActiveRouteClass", ActiveRouteClass);
        builder.AddAttribute(108, "PanelContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<WorktreesSidePanel>(109);
            // Worktree deletion is not handled here; the side panel's delete request goes straight
            // up to the parent through OnDeleteWorktree.
            panel.AddComponentParameter(110, "OnDelete", OnDeleteWorktree);
            panel.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<ContextPanelItem>(112);
        builder.AddComponentParameter(113, "Id", "workspace");
        builder.AddComponentParameter(114, "RoutePrefix", "/workspace");
        builder.AddComponentParameter(115, "Icon", CerberusIcons.Workspace);
        builder.AddComponentParameter(116, "Title", "Workspace");
        builder.AddComponentParameter(117, "ActiveRouteClass", ActiveRouteClass);
        builder.AddAttribute(118, "PanelContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<WorkspaceReposPanel>(119);
            panel.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudDivider>(121);
        builder.AddComponentParameter(122, "DividerType", DividerType.Middle);
        builder.AddComponentParameter(123, "Class", "my-2 cerberus-drawer-divider");
        builder.CloseComponent();

        builder.OpenComponent<ContextPanelItem>(125);
        builder.AddComponentParameter(126, "Id", "sessions");
        builder.AddComponentParameter(127, "RoutePrefix", "/sessions");
        // ExactRouteMatch is set only on this item; every per-session item below uses a route that
        // begins with /sessions/, which shares this item's prefix.
        builder.AddComponentParameter(128, "ExactRouteMatch", true);
        builder.AddComponentParameter(129, "Icon", CerberusIcons.Sessions);
        builder.AddComponentParameter(130, "Title", "Sessions");
        builder.AddComponentParameter(131, "ActiveRouteClass", ActiveRouteClass);
        builder.AddAttribute(132, "PanelContent", (RenderFragment)RenderSessionsPanel);
        builder.CloseComponent();

        // One extra drawer item is emitted per session, after the fixed sections, in the order the
        // Sessions list holds them; an empty list adds no items.
        foreach (var session in Sessions)
        {
            builder.OpenComponent<ContextPanelItem>(157);
            builder.AddComponentParameter(158, "Id", $"session-{session.Id}");
            builder.AddComponentParameter(159, "RoutePrefix", $"/sessions/{session.Id}");
            builder.AddComponentParameter(160, "Icon", CerberusIcons.Session);
            builder.AddComponentParameter(161, "Title", session.Name);
            builder.AddComponentParameter(162, "ActiveRouteClass", ActiveRouteClass);
            // The lambda captures the loop's session, and since each foreach iteration has its own
            // variable, each fragment renders its own session rather than the last one.
            builder.AddAttribute(163, "PanelContent", (RenderFragment)(panel =>
            {
                panel.OpenComponent<SessionNavPanel>(164);
                panel.AddComponentParameter(165, "Session", session);
                // Task and agent subsets are recomputed every time this fragment renders, so they
                // follow the current Tasks and Agents parameters.
                panel.AddComponentParameter(166, "Tasks", SessionTasks(session));
                panel.AddComponentParameter(167, "Agents", SessionAgents(session));
                panel.AddComponentParameter(168, "IsExpanded", true);
                panel.AddComponentParameter(169, "OnAgentSelected", OnAgentSelected);
                panel.CloseComponent();
            }));
            // Keying by session Id lets the diff match each item to the same session when sessions
            // are added, removed or reordered, instead of pairing them by position.
            builder.SetKey(session.Id);
            builder.CloseComponent();
        }
    }

    private void RenderPlansPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(45);
        builder.AddComponentParameter(46, "Spacing", 2);
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(stack =>
        {
            RenderAllButton(stack, CerberusIcons.Plan, "/plans", "All Plans");

            // With no plans the list is replaced by a hint, so an empty MudList is never rendered.
            if (Plans.Count > 0)
            {
                stack.OpenComponent<MudList<CerberusPlan>>(57);
                stack.AddComponentParameter(58, "Dense", true);
                stack.AddComponentParameter(59, "Class", "pa-0");
                stack.AddAttribute(60, "ChildContent", (RenderFragment)(list =>
                {
                    // At most five plans are shown, the first five in the order the parent
                    // supplied; with eight plans, plans six to eight are reachable only through
                    // the All Plans button.
                    foreach (var plan in Plans.Take(5))
                    {
                        list.OpenComponent<PlanListItem>(61);
                        list.AddComponentParameter(62, "Plan", plan);
                        list.AddComponentParameter(63, "OnSelected", OnPlanSelected);
                        list.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }
            else
            {
                RenderHint(stack, "No plans yet");
            }
        }));
        builder.CloseComponent();
    }

    private void RenderTasksPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(77);
        builder.AddComponentParameter(78, "Spacing", 2);
        builder.AddAttribute(79, "ChildContent", (RenderFragment)(stack =>
        {
            RenderAllButton(stack, CerberusIcons.Task, "/tasks", "All Tasks");

            // This panel lists ImportantTasks, not Tasks; the full Tasks list is used only to
            // build each session's subset.
            if (ImportantTasks.Count > 0)
            {
                stack.OpenComponent<MudList<CerberusTask>>(89);
                stack.AddComponentParameter(90, "Dense", true);
                stack.AddComponentParameter(91, "Class", "pa-0");
                stack.AddAttribute(92, "ChildContent", (RenderFragment)(list =>
                {
                    // Capped at five like the plans list; with three important tasks all three
                    // appear.
                    foreach (var task in ImportantTasks.Take(5))
                    {
                        list.OpenComponent<TaskListItem>(93);
                        list.AddComponentParameter(94, "Task", task);
                        list.AddComponentParameter(95, "OnSelected", OnTaskSelected);
                        list.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }
            else
            {
                RenderHint(stack, "No high-priority tasks");
            }
        }));
        builder.CloseComponent();
    }

    private void RenderSessionsPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(133);
        builder.AddComponentParameter(134, "Spacing", 2);
        builder.AddAttribute(135, "ChildContent", (RenderFragment)(stack =>
        {
            RenderAllButton(stack, CerberusIcons.Sessions, "/sessions", "All Sessions");

            if (Sessions.Count > 0)
            {
                stack.OpenComponent<MudList<Session>>(145);
                stack.AddComponentParameter(146, "Dense", true);
                stack.AddComponentParameter(147, "Class", "pa-0");
                stack.AddAttribute(148, "ChildContent", (RenderFragment)(list =>
                {
                    // Unlike plans and tasks, the session list is not capped, so every session
                    // gets a row.
                    foreach (var session in Sessions)
                    {
                        list.OpenComponent<SessionListItem>(149);
                        list.AddComponentParameter(150, "Session", session);
                        // The callback is created with this component as receiver, so after
                        // OnSessionSelected runs Blazor re-renders the drawer; session clicks
                        // navigate here instead of notifying the parent.
                        list.AddComponentParameter(151, "OnSelected", EventCallback.Factory.Create<Session>(this, OnSessionSelected));
                        list.CloseComponent();
                    }
                }));
                stack.CloseComponent();
            }
            else
            {
                RenderHint(stack, "No sessions yet");
            }
        }));
        builder.CloseComponent();
    }

    private void RenderPanelFooter(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ThemeToggle>(171);
        builder.CloseComponent();

        builder.OpenComponent<MtIconButton>(173);
        builder.AddComponentParameter(174, "Icon", CerberusIcons.Settings);
        builder.AddComponentParameter(175, "Color", Color.Surface);
        builder.AddComponentParameter(176, "Tooltip", "Settings");
        builder.AddComponentParameter(177, "TooltipPlacement", Placement.Right);
        builder.AddComponentParameter(178, "OnClick", OnOpenSettings);
        builder.CloseComponent();

        builder.OpenComponent<DrawerCollapseButton>(180);
        builder.AddComponentParameter(181, "IsOpen", IsOpen);
        // The collapse button does not change IsOpen directly; it calls ToggleDrawerAsync, which
        // asks the parent for the flipped value.
        builder.AddComponentParameter(182, "OnToggle", EventCallback.Factory.Create(this, ToggleDrawerAsync));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shared by the Plans, Tasks and Sessions panels to render a full-width outlined link to the
    /// section's overview page; being static, it uses only its arguments.
    /// </summary>
    private static void RenderAllButton(RenderTreeBuilder builder, string icon, string href, string text)
    {
        // This helper writes into the caller's builder with its own fixed sequence numbers, so its
        // frames keep the same numbers wherever it is called.
        builder.OpenComponent<MtButton>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Color", Color.Primary);
        builder.AddComponentParameter(3, "StartIcon", icon);
        builder.AddComponentParameter(4, "Href", href);
        builder.AddComponentParameter(5, "Size", Size.Small);
        builder.AddComponentParameter(6, "FullWidth", true);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(8, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders secondary small text, used for the Agents panel's description and for each
    /// empty-list message.
    /// </summary>
    private static void RenderHint(RenderTreeBuilder builder, string text)
    {
        builder.OpenComponent<MudText>(20);
        builder.AddComponentParameter(21, "Typo", Typo.body2);
        builder.AddComponentParameter(22, "Class", "mud-text-secondary");
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(content => content.AddContent(24, text)));
        builder.CloseComponent();
    }

    private void OnSessionSelected(Session session)
    {
        // The target route is built by AgentRoutes.ForSession from the session's Id alone.
        NavigationManager.NavigateTo(AgentRoutes.ForSession(session.Id));
    }

    /// <summary>
    /// Keeps tasks whose Id appears in the session's TaskIds, in the order of Tasks rather than of
    /// TaskIds; with Tasks [A, B, C] and TaskIds {C, A} the result is [A, C]. Ids in TaskIds that
    /// match no task are dropped without error.
    /// </summary>
    private IReadOnlyList<CerberusTask> SessionTasks(Session session)
    {
        return Tasks.Where(t => session.TaskIds.Contains(t.Id)).ToList();
    }

    private IReadOnlyList<AgentSession> SessionAgents(Session session)
    {
        // Matches agents by their SessionId, so an agent whose SessionId equals no session's Id
        // appears under no session panel.
        return Agents.Where(a => a.SessionId == session.Id).ToList();
    }

    private async Task ToggleDrawerAsync()
    {
        // Sends the negation of the current value, so an open drawer asks to close and a closed
        // one to open; if the parent ignores the callback, IsOpen and the drawer stay as they
        // were.
        await IsOpenChanged.InvokeAsync(!IsOpen);
    }
}

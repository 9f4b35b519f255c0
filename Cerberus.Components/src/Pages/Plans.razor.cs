using Cerberus.Core.Terminals.Events;
using Cerberus.Components.Dialogs;
using Cerberus.Components.Plans;
using Cerberus.Components.Sessions;
using Cerberus.Components.Terminals;
using Cerberus.Components.Theme;
using Cerberus.Components.Workspaces;
using Cerberus.Core.Agents;
using Cerberus.Core.Plans;
using Cerberus.Core.Sessions;
using Cerberus.Core.Tasks;
using Cerberus.Core.Terminals;
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;
using Mythetech.Framework.Components.Input;
using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Pages;

/// <summary>
/// Plans are built by talking to Claude, in a terminal, about a plan file on disk.
///
/// So the session here only plans. It writes the Task Breakdown and stops there. Agents do the work
/// later, from the tasks generated from the plan.
/// </summary>
[Route("/plans")]
[Route("/plans/new")]
[Route("/plans/{PlanId:guid}")]
public class Plans : ComponentConsumer<HostedTerminalChangedEvent>, IAsyncDisposable
{
    [Inject] private IPlanService PlanService { get; set; } = null!;
    [Inject] private IPlanTaskGenerator TaskGenerator { get; set; } = null!;
    [Inject] private IWorkspaceService WorkspaceService { get; set; } = null!;
    [Inject] private Cerberus.Core.Storage.StoragePaths StoragePaths { get; set; } = null!;

    /// <summary>Where a project lives is a workspace fact: one folder per workspace, which IS its repo.</summary>
    private string? ProjectPath
    {
        get
        {
            var workspace = WorkspaceService.CurrentWorkspace;
            return workspace is null ? null : StoragePaths.WorkspaceFolder(workspace);
        }
    }
    [Inject] private ITaskService TaskService { get; set; } = null!;
    [Inject] private ITerminalHost TerminalHost { get; set; } = null!;
    [Inject] private IClaudeTranscripts Transcripts { get; set; } = null!;
    [Inject] private IPlanningTools PlanningTools { get; set; } = null!;
    [Inject] private IPlanningPreprompts Preprompts { get; set; } = null!;
    [Inject] private IClaudeCliState ClaudeCli { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private PlanSeedState PlanSeeds { get; set; } = null!;

    [Parameter] public Guid? PlanId { get; set; }

    private PlansViewMode _viewMode;
    private List<CerberusPlan> _plans = new();
    private IReadOnlyDictionary<Guid, string>? _repoNames;
    private IReadOnlyList<Workspace> _workspaces = Array.Empty<Workspace>();
    private ClaudeTerminal? _terminal;
    private PlanEditor? _editor;
    private Guid _workspaceChoice;
    private string _newWorkspaceName = string.Empty;
    private string? _workspaceError;
    private bool _toolsAvailable;
    private bool _starting;
    private string _newPlanTitle = string.Empty;
    private string? _planFilePath;
    private Guid? _currentPlanId;
    private CerberusPlan? _currentPlan;
    private bool _planExists;
    private bool _terminalRunning;
    private PlanSeed? _seed;

    /// <summary>The body every new plan file starts with.</summary>
    private const string PlanTemplateBody = """
        ## Overview

        [High-level description of the feature]

        ## Scope

        - What's included
        - What's not included

        ## Requirements

        - [ ] Requirement 1
        - [ ] Requirement 2

        ## Implementation Approach

        [Technical strategy and architecture decisions]

        ## Task Breakdown

        ### Task 1: [Title]
        **Priority:** normal
        **Tags:**
        **Description:**
        [Task description and acceptance criteria]

        ### Task 2: [Title]
        **Priority:** normal
        **Tags:**
        **Description:**
        [Task description and acceptance criteria]

        """;

    private enum PlansViewMode
    {
        List,
        Create,
        Edit,
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "plans-page cerberus-page");

        if (_viewMode == PlansViewMode.List)
        {
            builder.OpenComponent<PlansListView>(2);
            builder.AddComponentParameter(3, "Plans", (IReadOnlyList<CerberusPlan>)_plans);
            builder.AddComponentParameter(4, "RepoNames", _repoNames);
            builder.AddComponentParameter(5, "RunningPlanIds", RunningPlanIds);
            builder.AddComponentParameter(6, "OnCreatePlan", EventCallback.Factory.Create(this, () => NavigationManager.NavigateTo("/plans/new")));
            builder.AddComponentParameter(7, "OnEditPlan", EventCallback.Factory.Create<CerberusPlan>(this, ViewPlan));
            builder.AddComponentParameter(8, "OnDeletePlan", EventCallback.Factory.Create<Guid>(this, DeletePlan));
            builder.AddComponentParameter(9, "OnPlanSelected", EventCallback.Factory.Create<CerberusPlan>(this, ViewPlan));
            builder.AddComponentParameter(10, "OnGenerateTasks", EventCallback.Factory.Create<CerberusPlan>(this, GenerateTasksAsync));
            builder.CloseComponent();
        }
        else if (_viewMode is PlansViewMode.Create or PlansViewMode.Edit)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "plan-editor");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "editor-header py-2");
            builder.OpenComponent<MudStack>(15);
            builder.AddComponentParameter(16, "Row", true);
            builder.AddComponentParameter(17, "AlignItems", (AlignItems?)AlignItems.Center);
            builder.AddComponentParameter(18, "Spacing", 2);
            builder.AddAttribute(19, "ChildContent", (RenderFragment)BuildEditorHeader);
            builder.CloseComponent();
            builder.CloseElement();

            if (_workspaceError != null)
            {
                builder.OpenComponent<MudAlert>(20);
                builder.AddComponentParameter(21, "Severity", Severity.Warning);
                builder.AddComponentParameter(22, "Dense", true);
                builder.AddComponentParameter(23, "Class", "mb-2");
                builder.AddAttribute(24, "ChildContent", (RenderFragment)(alert => alert.AddContent(0, _workspaceError)));
                builder.CloseComponent();
            }

            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "editor-body");
            builder.OpenComponent<MudSplitPanel>(27);
            builder.AddComponentParameter(28, "MinPanelSize", 300);
            builder.AddComponentParameter(29, "PanelGap", 6);
            builder.AddComponentParameter(30, "Style", "height: 100%;");
            builder.AddAttribute(31, "FirstPanel", (RenderFragment)BuildTerminalPanel);
            builder.AddAttribute(32, "SecondPanel", (RenderFragment)BuildEditorPanel);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>Back button, title, the new plan's title and workspace, and the session buttons.</summary>
    private void BuildEditorHeader(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MtIconButton>(0);
        builder.AddComponentParameter(1, "Icon", CerberusIcons.Back);
        builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create(this, BackToList));
        builder.AddComponentParameter(3, "Tooltip", "Back to list");
        builder.CloseComponent();

        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "Typo", Typo.h6);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(title =>
            title.AddContent(0, _viewMode == PlansViewMode.Create ? "Create Plan" : "Edit Plan")));
        builder.CloseComponent();

        builder.OpenComponent<MudSpacer>(7);
        builder.CloseComponent();

        if (!_planExists)
        {
            builder.OpenComponent<MtTextField<string>>(8);
            builder.AddComponentParameter(9, "Label", "Plan Title");
            builder.AddComponentParameter(10, "Style", "max-width: 300px;");
            builder.AddComponentParameter(11, "Value", _newPlanTitle);
            builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _newPlanTitle = value; }));
            builder.CloseComponent();

            builder.OpenComponent<PlanWorkspacePicker>(13);
            builder.AddComponentParameter(14, "Workspaces", _workspaces);
            builder.AddComponentParameter(15, "PlanTitle", _newPlanTitle);
            builder.AddComponentParameter(16, "Value", _workspaceChoice);
            builder.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<Guid>(this, value => { _workspaceChoice = value; }));
            builder.AddComponentParameter(18, "NewWorkspaceName", _newWorkspaceName);
            builder.AddComponentParameter(19, "NewWorkspaceNameChanged", EventCallback.Factory.Create<string>(this, value => { _newWorkspaceName = value; }));
            builder.CloseComponent();
        }

        if (!_terminalRunning)
        {
            builder.OpenComponent<MtButton>(20);
            builder.AddComponentParameter(21, "Variant", Variant.Filled);
            builder.AddComponentParameter(22, "Color", Color.Primary);
            builder.AddComponentParameter(23, "StartIcon", CerberusIcons.Running);
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, StartPlanningSession));
            builder.AddComponentParameter(25, "Disabled", _starting || (!_planExists && string.IsNullOrWhiteSpace(_newPlanTitle)));
            builder.AddAttribute(26, "ChildContent", (RenderFragment)(label =>
                label.AddContent(0, CanResume ? "Resume Planning" : "Start Planning")));
            builder.CloseComponent();
        }

        if (_planExists)
        {
            builder.OpenComponent<MtButton>(27);
            builder.AddComponentParameter(28, "Variant", Variant.Filled);
            builder.AddComponentParameter(29, "Color", Color.Success);
            builder.AddComponentParameter(30, "StartIcon", CerberusIcons.Save);
            builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, FinalizePlanAsync));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Save Plan")));
            builder.CloseComponent();
        }
    }

    private void BuildTerminalPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ClaudeTerminal>(0);
        builder.AddComponentParameter(1, "Key", TerminalKey);
        builder.AddComponentParameter(2, "Title", "Claude Feature Planning Session");
        builder.AddComponentParameter(3, "OnSessionStarted", EventCallback.Factory.Create(this, OnPlanningStarted));
        builder.AddComponentParameter(4, "OnSessionEnded", EventCallback.Factory.Create(this, OnPlanningEnded));
        builder.AddComponentReferenceCapture(5, reference => _terminal = (ClaudeTerminal)reference);
        builder.CloseComponent();
    }

    private void BuildEditorPanel(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PlanEditor>(0);
        builder.AddComponentParameter(1, "FilePath", _planFilePath);
        builder.AddComponentParameter(2, "PlanId", _currentPlanId);
        builder.AddComponentParameter(3, "OnSaved", EventCallback.Factory.Create(this, OnPlanSaved));
        builder.AddComponentParameter(4, "OnGenerateTasks", EventCallback.Factory.Create(this, OnGenerateTasksRequested));
        builder.AddComponentReferenceCapture(5, reference => _editor = (PlanEditor)reference);
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // Deliberately no plan load here: the list loads its plans in OnParametersSetAsync, and a
        // plan (/plans/{guid}) opens ONLY that plan there.
        await base.OnInitializedAsync();
        NavigationManager.LocationChanged += OnLocationChanged;
    }

    /// <summary>
    /// /plans and /plans/new carry no route values, so moving between them sets no parameters on
    /// this page; the address is followed here instead.
    /// </summary>
    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        var path = "/" + NavigationManager.ToBaseRelativePath(e.Location).Split(['?', '#'])[0];
        if (path.Equals(PlanRoutes.List, StringComparison.OrdinalIgnoreCase) || path.Equals(PlanRoutes.New, StringComparison.OrdinalIgnoreCase))
        {
            _ = InvokeAsync(async () => { await OnParametersSetAsync(); StateHasChanged(); });
        }
    }

    public new ValueTask DisposeAsync()
    {
        NavigationManager.LocationChanged -= OnLocationChanged;
        return base.DisposeAsync();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (PlanId is { } id)
        {
            // This instance is reused across plan routes, so react to the parameter.
            if (id != _currentPlanId)
            {
                await OpenPlanAsync(id);
            }
            return;
        }

        if (IsNewPlanRoute)
        {
            // A seed parked for the create route brings the title, the workspace and a prompt;
            // without one, a plain empty create form.
            var seed = PlanSeeds.Take();
            if (seed is not null)
            {
                _seed = seed;
                await StartCreatingPlanAsync(seed.Title);
                // The seed's workspace is used only if it still exists; otherwise the default
                // chosen by StartCreatingPlanAsync stays.
                if (_workspaces.Any(w => w.Id == seed.WorkspaceId))
                {
                    _workspaceChoice = seed.WorkspaceId;
                }
            }
            else if (_viewMode != PlansViewMode.Create)
            {
                await StartCreatingPlanAsync(string.Empty);
            }
            return;
        }

        // The list is shown before the reload, so the list view renders with the old plans until
        // RefreshPlansAsync finishes.
        ShowList();
        await RefreshPlansAsync();
    }

    /// <summary>
    /// True only for the exact create route, ignoring any query or fragment.
    /// </summary>
    private bool IsNewPlanRoute =>
        ("/" + NavigationManager.ToBaseRelativePath(NavigationManager.Uri)
            .Split(['?', '#'])[0]).Equals("/plans/new", StringComparison.OrdinalIgnoreCase);

    /// <summary>The hosted terminal for the plan being edited, if it has one.</summary>
    private string? TerminalKey => _currentPlanId is { } id ? TerminalKeys.Plan(id) : null;

    /// <summary>Plans whose session is still hosted, so the list shows "Resume" rather than "Start".</summary>
    private IReadOnlySet<Guid> RunningPlanIds =>
        _plans.Where(p => TerminalHost.Find(TerminalKeys.Plan(p.Id)) is not null)
              .Select(p => p.Id)
              .ToHashSet();

    // -----------------------------------------------------------------
    // The planning session.
    // A plan conversation is a RESUMABLE Claude session: its id lives in
    // plan.PlanningConversationId and IS the --resume handle, so whenever the Claude process is
    // gone, resuming rehydrates the whole conversation as long as its transcript exists.
    // -----------------------------------------------------------------

    /// <summary>True when this plan has a conversation whose transcript exists on disk.</summary>
    private bool CanResume
    {
        get
        {
            // No stored conversation id, or no current workspace, means a fresh start rather than
            // a resume.
            if (_currentPlan?.PlanningConversationId is not { } id) return false;
            var path = ProjectPath;
            return path is not null && Transcripts.Exists(path, id);
        }
    }

    protected override Task Consume(HostedTerminalChangedEvent message, CancellationToken cancellationToken)
    {
        // Re-renders on any hosted terminal change, so the list's Resume markers and the running
        // state stay current.
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reloads every plan, and the repos their tasks went to.
    /// </summary>
    private async Task RefreshPlansAsync()
    {
        try
        {
            var plans = await PlanService.LoadPlansAsync(CancellationToken.None);

            _plans = plans.ToList();
            // Repo names are reloaded with the plans, so a plan deleted or generated since then is
            // shown correctly.
            _repoNames = await LoadRepoNamesAsync(_plans);

            await InvokeAsync(StateHasChanged);
        }
        catch (Exception ex)
        {
            // A failed load keeps the previous list on screen.
            Console.Error.WriteLine($"Failed to load plans: {ex.Message}");
        }
    }

    /// <summary>
    /// The repos each plan's tasks went to, but only when the current workspace has more than one repo.
    ///
    /// A single-repo workspace is the normal case and it's pointless to tag every row with its
    /// own name, so this is null there.
    /// </summary>
    private async Task<IReadOnlyDictionary<Guid, string>?> LoadRepoNamesAsync(IReadOnlyList<CerberusPlan> plans)
    {
        // For one repo or none, the list shows no repo column at all.
        if (Repos.Count <= 1)
        {
            return null;
        }

        // One read of the tasks, matched by the ids the plan recorded when its tasks were
        // generated, rather than scanning the task folder once per plan.
        var tasks = await TaskService.LoadTasksAsync();
        // A plan with no generated tasks, or whose tasks name no repo, maps to an empty string.
        return plans.ToDictionary(
            plan => plan.Id,
            plan => string.Join(", ", tasks
                .Where(task => plan.GeneratedTaskIds.Contains(task.Id))
                .Select(task => task.TargetProjectName)
                .OfType<string>()
                .Distinct()));
    }


    public async Task StartCreatingPlanAsync(string title)
    {
        // The title is what the Claude session opens against and what the plan is named.
        _viewMode = PlansViewMode.Create;
        _newPlanTitle = title;
        _currentPlanId = null;
        _currentPlan = null;
        _planExists = false;
        _terminalRunning = false;
        _planFilePath = null;
        _workspaceError = null;
        _newWorkspaceName = string.Empty;

        // Default to the workspace already open: planning on a feature starts where the user is.
        // Otherwise a new workspace.
        _workspaces = await WorkspaceService.GetWorkspacesAsync();
        // With no workspace open, the picker starts on "new workspace".
        _workspaceChoice = WorkspaceService.CurrentWorkspace?.Id ?? PlanWorkspacePicker.NewWorkspace;

        StateHasChanged();
    }

    private void ShowList()
    {
        _seed = null;
        _viewMode = PlansViewMode.List;
        _planExists = false;
        _terminalRunning = false;
        _currentPlan = null;
        _currentPlanId = null;
        _planFilePath = null;
    }

    private async Task OpenPlanAsync(Guid planId)
    {
        // An unknown or deleted plan id goes back to the list, replacing the bad address in
        // history.
        var plan = await PlanService.GetPlanAsync(planId);
        if (plan is null)
        {
            NavigationManager.NavigateTo("/plans", replace: true);
            return;
        }

        _seed = null;
        _viewMode = PlansViewMode.Edit;
        _currentPlan = plan;
        _currentPlanId = plan.Id;
        _newPlanTitle = plan.Title;
        _planFilePath = plan.FilePath;
        _planExists = true;
        // A terminal still hosted for this plan reports itself through OnSessionStarted, not
        // through this reset.
        _terminalRunning = false;
    }

    // -----------------------------------------------------------------
    // Planning session
    //
    // A plan is conversational: it's built by talking to Claude about the plan file on disk,
    // not by filling in a form. So the editor is what Claude has written, with a terminal
    // beside it to keep talking to Claude.
    //
    // The preprompt travels with the session: it names the plan file and tells Claude to keep
    // the Task Breakdown in the format task generation expects.
    // -----------------------------------------------------------------

    /// <summary>The repos the planning session has open, in workspace order.</summary>
    private IReadOnlyList<WorkspaceProject> Repos
        => WorkspaceService.CurrentWorkspace?.Projects.OrderBy(p => p.Order).ToList()
           ?? [];

    /// <summary>The repo paths for the command line: every repo whose folder isn't missing.</summary>
    private IReadOnlyList<string> RepoFolders => Repos.Where(r => !r.IsMissing).Select(r => r.Path).ToList();

    /// <summary>
    /// Starts or resumes the planning session in the terminal; a click while one is starting does nothing.
    /// </summary>
    private async Task StartPlanningSession()
    {
        // A click with no terminal yet, or one made while a start is still running, is ignored
        // rather than queued.
        if (_terminal is null || _starting)
        {
            return;
        }

        _starting = true;

        try
        {
            await StartPlanningSessionOnceAsync(_terminal);
        }
        finally
        {
            // Cleared in finally so a failed start doesn't leave the button disabled.
            _starting = false;
        }
    }

    private async Task StartPlanningSessionOnceAsync(ClaudeTerminal terminal)
    {
        var isNewPlan = !_planExists;

        // A new plan goes into the workspace the user chose, which is made here if it's new.
        // Existing plans keep the workspace they were made in.
        if (isNewPlan && (string.IsNullOrWhiteSpace(_newPlanTitle) || !await OpenChosenWorkspaceAsync()))
        {
            return;
        }

        // ProjectPath is read after OpenChosenWorkspaceAsync, because a new plan may just have
        // switched the current workspace.
        var projectPath = ProjectPath;
        if (projectPath is null)
        {
            return;
        }

        // The workspace folder is the terminal's working directory, so it has to exist before the
        // process starts.
        Directory.CreateDirectory(projectPath);

        if (isNewPlan)
        {
            _currentPlan = await PlanService.CreatePlanAsync(new CreatePlanRequest(_newPlanTitle, PlanTemplateBody));
            _currentPlanId = _currentPlan.Id;
            _planFilePath = _currentPlan.FilePath;
            _planExists = true;

            // The editor loads the file, and a new plan has just been written to one.
            if (_editor is not null)
            {
                await _editor.ReloadFromDiskAsync();
            }
        }

        // A plan being edited whose record was never loaded leaves this null, and then nothing is
        // launched.
        var plan = _currentPlan;
        if (plan is null)
        {
            return;
        }

        var launch = await BuildLaunchAsync(plan, isNewPlan);

        // The session is started under the plan's own terminal key, so one plan has at most one
        // hosted session and the list can find it by plan id.
        await terminal.StartAsync(TerminalKeys.Plan(plan.Id), launch);
        _seed = null;

        if (isNewPlan)
        {
            // The plan has an address now: /plans/{guid} is bookmarkable, and refreshing resumes
            // the same plan rather than asking for a title we already gave.
            NavigationManager.NavigateTo(PlanRoutes.For(plan.Id), replace: true);
        }

        StateHasChanged();
    }

    /// <summary>What to spawn: the repos, the conversation, and the plan's preprompt.</summary>
    private async Task<TerminalLaunch> BuildLaunchAsync(CerberusPlan plan, bool isNewPlan)
    {
        // The planning tools: an MCP config for this session, or null when they're unavailable.
        var mcpConfig = await PlanningTools.ConnectAsync();
        // This is set before the preprompt is built, because RepoGuidance reads it to decide
        // whether to mention the add_repos tool.
        _toolsAvailable = mcpConfig is not null;

        ClaudeConversation conversation;
        string? kickoff;

        // CanResume is read after a new plan was created, but a fresh plan has no conversation id
        // yet, so it always takes the Start branch.
        if (CanResume)
        {
            conversation = ClaudeConversation.Resume(plan.PlanningConversationId!.Value);
            kickoff = null;
        }
        else
        {
            // The id is MINTED here and persisted first, so a dead process still leaves a
            // resumable conversation.
            conversation = ClaudeConversation.Start(Guid.NewGuid());
            await PlanService.SetPlanningConversationAsync(plan.Id, conversation.Id);
            // The in-memory plan is updated too, so CanResume and later launches in this page see
            // the id without reloading the plan.
            plan.PlanningConversationId = conversation.Id;

            kickoff = "Start the planning session.";
        }

        // A new plan gets the creation preprompt; an existing one gets the preprompt that reads
        // and refines the plan in place.
        var preprompt = await Preprompts.SaveAsync(
            TerminalKeys.Plan(plan.Id),
            isNewPlan ? CreatePreprompt() : ContinuePreprompt(),
            _seed?.Prompt);

        return new TerminalLaunch(
            ProjectPath,
            ClaudeCommandLine.Build(
                RepoFolders, conversation, mcpConfig, preprompt, kickoff,
                ClaudeCli.TerminalCommand),
            TerminalEnvironment);
    }

    /// <summary>
    /// Environment for every plan session Cerberus launches: CLAUDE_CODE_ADDITIONAL_DIRECTORIES_CLAUDE_MD
    /// has Claude load the CLAUDE.md of the repos attached with --add-dir.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> TerminalEnvironment =
        new Dictionary<string, string>
        {
            ["CLAUDE_CODE_ADDITIONAL_DIRECTORIES_CLAUDE_MD"] = "1",
        };

    /// <summary>
    /// Points the shell at the workspace a new plan belongs to, which is the one the user
    /// chose. Only a workspace that can't be opened is an error.
    /// </summary>
    private async Task<bool> OpenChosenWorkspaceAsync()
    {
        _workspaceError = null;

        // The one already open needs nothing: no switch, no restart.
        if (_workspaceChoice != PlanWorkspacePicker.NewWorkspace
            && _workspaceChoice == WorkspaceService.CurrentWorkspace?.Id)
        {
            return true;
        }

        // A new workspace is named after the plan unless the user named it.
        Workspace? created = null;
        var workspaceId = _workspaceChoice;
        if (workspaceId == PlanWorkspacePicker.NewWorkspace)
        {
            // For example, with no name typed and the title "  Billing export ", the new workspace
            // is called "Billing export".
            var chosenName = string.IsNullOrWhiteSpace(_newWorkspaceName)
                ? _newPlanTitle.Trim()
                : _newWorkspaceName.Trim();

            created = await WorkspaceService.CreateWorkspaceAsync(chosenName);
            workspaceId = created.Id;
        }

        var opened = await WorkspaceService.OpenWorkspaceAsync(workspaceId);
        if (opened.IsSuccess)
        {
            // The choice is moved to the new workspace's id, so a second start in this form
            // reopens it instead of creating another.
            _workspaceChoice = workspaceId;
            return true;
        }

        // A workspace made just for this plan is removed again when it can't be opened.
        if (created is not null)
        {
            // Only a workspace created in this call is deleted; an existing one that fails to open
            // is left untouched.
            await WorkspaceService.DeleteWorkspaceAsync(created.Id);
        }

        _workspaceError = opened.ErrorMessage;
        return false;
    }

    private void ViewPlan(CerberusPlan plan)
    {
        // A real navigation, not just a view switch: the address bar is the plan's identity now,
        // and going back should return to the list it came from.
        NavigationManager.NavigateTo(PlanRoutes.For(plan.Id));
    }

    private async Task DeletePlan(Guid planId)
    {
        var confirmed = await DialogService.ShowMessageBoxAsync(
            "Delete Plan",
            "Are you sure you want to delete this plan? This action cannot be undone.",
            yesText: "Delete",
            cancelText: "Cancel");

        if (confirmed == true)
        {
            try
            {
                // Stop any session before the plan is deleted: the hosted terminal is keyed by the
                // plan id.
                await TerminalHost.StopAsync(TerminalKeys.Plan(planId));

                await PlanService.DeletePlanAsync(planId);
                await RefreshPlansAsync();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Failed to delete plan: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Generates tasks from a plan once the user confirms, and opens the session they were put in.
    /// </summary>
    public async Task GenerateTasksAsync(CerberusPlan plan)
    {
        var confirm = await DialogService.ShowMessageBoxAsync(
            "Generate Tasks",
            $"Generate tasks from the plan \"{plan.Title}\"? They go into a new session named after the plan, ready for you to start.",
            yesText: "Generate",
            cancelText: "Cancel");

        if (confirm != true)
        {
            return;
        }

        try
        {
            Guid? fallbackRepoId = null;
            // The repo is asked for only when some task block has no Repo line; a cancel from the
            // picker stops the whole generation.
            if (TaskGenerator.HasTasksWithoutRepo(plan))
            {
                var chosen = await ChooseDefaultRepoAsync();
                // With no repos, null means "no repo" rather than a cancel.
                if (chosen is null && Repos.Count > 0)
                {
                    return;
                }

                fallbackRepoId = chosen;
            }

            var generation = await TaskGenerator.GenerateTasksFromPlanAsync(plan, fallbackRepoId);
            // The list is reloaded even when nothing was generated, so repo names stay in step
            // with the plans.
            await RefreshPlansAsync();

            // Zero tasks means the Task Breakdown had no parsable task blocks.
            if (generation.Tasks.Count == 0)
            {
                await DialogService.ShowMessageBoxAsync(
                    "Nothing to Generate",
                    "This plan has no task blocks yet. Add a \"### Task 1: ...\" block for each task under its Task Breakdown.",
                    yesText: "OK");
            }
            else if (generation.Session is { } session)
            {
                NavigationManager.NavigateTo(SessionRoutes.For(session.Id));
            }
            else
            {
                await DialogService.ShowMessageBoxAsync(
                    "Tasks Generated",
                    $"{generation.Tasks.Count} {(generation.Tasks.Count == 1 ? "task was" : "tasks were")} generated, but could not be put in a session. Add them to one from the Tasks page.",
                    yesText: "OK");
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to generate tasks: {ex.Message}");
            await DialogService.ShowMessageBoxAsync("Error", $"Failed to generate tasks: {ex.Message}", yesText: "OK");
        }
    }

    /// <summary>
    /// For a multi-repo plan: which repo the tasks with no <c>**Repo:**</c> line go to.
    ///
    /// The picker is only shown for a MULTI-repo workspace: an unnamed task ASKS rather than
    /// defaulting silently. With one repo or none, that repo (or null) is used without asking.
    /// Null from the picker means the user cancelled.
    /// </summary>
    private async Task<Guid?> ChooseDefaultRepoAsync()
    {
        var repos = WorkspaceService.CurrentWorkspace?.Projects.OrderBy(p => p.Order).ToList()
                    ?? [];

        // With one repo its id is used, and with none the fallback is null, without showing any
        // dialog.
        if (repos.Count <= 1)
        {
            return repos.FirstOrDefault()?.Id;
        }

        var parameters = new DialogParameters<ChooseRepoDialog>
        {
            { x => x.Message, "Tasks without a Repo line go to:" },
            { x => x.ConfirmText, "Generate" },
        };

        var dialog = await DialogService.ShowAsync<ChooseRepoDialog>(
            "Choose a repo",
            parameters,
            new DialogOptions { MaxWidth = MaxWidth.ExtraSmall, FullWidth = true });

        var result = await dialog.Result;
        // Anything other than a confirmed Guid, including a closed dialog, counts as a cancel.
        return result is { Canceled: false, Data: Guid id } ? id : null;
    }

    private async Task OnGenerateTasksRequested()
    {
        // The plan record is read again whenever an id is known: the file may have been saved or
        // changed by Claude since it was opened, and the tasks come from its body.
        if (_currentPlanId.HasValue)
        {
            _currentPlan = await PlanService.GetPlanAsync(_currentPlanId.Value);
        }

        if (_currentPlan != null)
        {
            await GenerateTasksAsync(_currentPlan);
        }
    }

    private void BackToList()
    {
        NavigationManager.NavigateTo("/plans");
    }

    private void OnPlanningStarted()
    {
        _terminalRunning = true;
        StateHasChanged();
    }

    private void OnPlanningEnded()
    {
        _terminalRunning = false;
        StateHasChanged();
    }

    private void OnPlanSaved()
    {
        StateHasChanged();
    }

    private async Task FinalizePlanAsync()
    {
        // Make sure the editor has written its current state, then come back to the list.
        if (_editor is not null)
        {
            // The save is awaited before navigating so the editor isn't torn down with unsaved
            // text.
            await _editor.SaveAsync();
        }

        // Leaves the plan running: it's a Claude conversation, you may well want to pick it
        // up again rather than end it.
        BackToList();
    }

    /// <summary>The next planning session's preprompt, whichever way it would be launched now.</summary>
    public string PlanningPreprompt => _planExists ? ContinuePreprompt() : CreatePreprompt();


    /// <summary>Resuming: the plan already exists and holds the design, so don't demand creation proposals.</summary>
    private string ContinuePreprompt() => $"""
        This is a Cerberus planning session to continue work on an existing plan: "{_newPlanTitle}"

        The plan document is at: {_planFilePath}

        {PlanOnly}

        Read the plan first, then help the user refine it in place. Keep the existing structure, and keep
        the Task Breakdown section in exactly this format, because it is parsed to generate task files:

        {TaskFormat}
        {DependsOnGuidance}
        {RepoGuidance}

        Start by reading the plan and telling the user what you think is missing or wrong.
        """;

    /// <summary>Creating a plan: design the whole thing and lay out the task breakdown.</summary>
    private string CreatePreprompt()
    {
        // The fallbacks matter only for a preprompt built before the plan exists; a started
        // session always has a title and a file path.
        var name = string.IsNullOrWhiteSpace(_newPlanTitle) ? "Untitled Plan" : _newPlanTitle;
        var file = _planFilePath ?? "the plan file in the plans folder";

        return $"""
        This is a Cerberus planning session for the feature: "{name}"

        It is a larger-scope feature that needs to be broken down into individual tasks.

        Explore the codebase and create a detailed plan. Write the plan to: {file}

        {PlanOnly}

        The plan document should include:
        1. **Overview** - High-level description of the feature
        2. **Scope** - What's included and what's not
        3. **Requirements** - Acceptance criteria
        4. **Implementation Approach** - Technical strategy
        5. **Task Breakdown** - A numbered list of discrete tasks that can be worked on independently

        IMPORTANT: For the Task Breakdown section, format each task exactly like this:
        {TaskFormat}
        {DependsOnGuidance}
        {RepoGuidance}

        This format will be used to generate individual task files that can be assigned to agents.

        Start by exploring the codebase to understand the current architecture, then create the plan.
        """;
    }

    /// <summary>What this session does with its plan: defines it, and nothing else happens.</summary>
    private const string PlanOnly = """
        This session only plans. Agents do the work later from the plan's tasks, so do not make the changes yourself; write them into the plan.
        """;

    /// <summary>When a task may name the tasks it depends on.</summary>
    private const string DependsOnGuidance = """
        Leave out the **Depends on:** line unless a task needs another task's code first; a task only starts once every task it depends on is completed, and it can only depend on tasks in the same repo.
        """;

    private const string EmptyWorkspaceGuidance = """
        This workspace has no repos yet. Before exploring anything, ask the user which repos this feature touches. They add them in Cerberus (the Workspace page, or File > Add to Workspace). Repos added during this session aren't attached to it, so read them by their absolute paths.
        """;

    /// <summary>
    /// Whether these plans span repos: the current workspace has more than one.
    /// </summary>
    private bool SpansRepos => Repos.Count > 1;

    /// <summary>
    /// The per-task format, which surfaces the <c>**Repo:**</c> contract without wording the whole
    /// breakdown around it. Single-repo workspaces get the format without it.
    /// </summary>
    private string TaskFormat => SpansRepos
        ? """
        ### Task N: [Title]
        **Priority:** [low/normal/high/critical]
        **Tags:** [comma-separated tags]
        **Repo:** [repo name]
        **Depends on:** [Task numbers, only when this task needs them finished first]
        **Description:**
        [Task description and acceptance criteria]
        """
        : """
        ### Task N: [Title]
        **Priority:** [low/normal/high/critical]
        **Tags:** [comma-separated tags]
        **Depends on:** [Task numbers, only when this task needs them finished first]
        **Description:**
        [Task description and acceptance criteria]
        """;

    /// <summary>
    /// How tasks learn which repo they change.
    /// </summary>
    private string RepoGuidance => Repos.Count switch
    {
        0 when _toolsAvailable => $"{WorkspaceLine} It has no repos yet. Before exploring anything, ask the user which repos this feature touches, then add them with the add_repos tool using that workspace id. Repos added during this session aren't attached to it, so read them by the absolute paths the tool returns, then explore them and write the plan.",
        0 => EmptyWorkspaceGuidance,
        1 when _toolsAvailable => AddMoreReposGuidance,
        1 => string.Empty,
        _ when _toolsAvailable => $"{MultiRepoGuidance} {AddMoreReposGuidance}",
        _ => MultiRepoGuidance,
    };

    /// <summary>
    /// With no current workspace the name and id come out empty in this line.
    /// </summary>
    private string WorkspaceLine =>
        $"This plan is in the Cerberus workspace \"{WorkspaceService.CurrentWorkspace?.Name}\" (id {WorkspaceService.CurrentWorkspace?.Id}).";

    private string AddMoreReposGuidance =>
        $"{WorkspaceLine} If the feature turns out to touch another repo, add it with the add_repos tool using that workspace id.";

    private string MultiRepoGuidance =>
        $"This workspace has these repos: {string.Join(", ", Repos.Select(r => r.Name))}. Each is attached to this session. Give each task the **Repo:** line naming the one repo it changes; a task without it goes to the repo chosen when tasks are generated.";
}

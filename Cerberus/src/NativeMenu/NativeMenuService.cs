using System.Threading.Channels;
using Cerberus.Components.NativeMenu;
using Cerberus.Core.Licensing;
using Hermes.Menu;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Cerberus.NativeMenu;

/// <summary>
/// Desktop implementation of the shell's native menu seam. It owns the Hermes
/// <see cref="NativeMenuBar"/>, builds the app's menus into it, subscribes to
/// <see cref="NativeMenuBar.ItemClicked"/> and buffers the clicked item ids in
/// a channel that a Razor component
/// (<c>NativeMenuTopBeforeContent</c>) polls. Kept in Cerberus.Desktop rather than
/// Cerberus.Components because it references Hermes.
/// </summary>
public sealed class NativeMenuService : INativeMenuService
{
    private const string SessionsMenu = "Sessions";
    private const string HelpMenu = "Help";

    private readonly ILogger<NativeMenuService> _logger;
    private readonly LicensingOptions _licensing;

    private NativeMenuBar? _menuBar;

    /// <summary>
    /// Not SingleWriter: clicks are written from the Hermes ItemClicked callback.
    /// </summary>
    private readonly Channel<string> _clicks = Channel.CreateUnbounded<string>(new UnboundedChannelOptions
    {
        SingleReader = true
    });

    public NativeMenuService(IOptions<LicensingOptions> licensing, ILogger<NativeMenuService> logger)
    {
        _licensing = licensing.Value;
        _logger = logger;
    }

    public bool IsActive { get; private set; }

    // SingleReader: this reader is consumed by exactly one polling loop,
    // Cerberus.Components.NativeMenu.NativeMenuTopBeforeContent. Keep that true.
    public ChannelReader<string> MenuItemClicks => _clicks.Reader;

    public void Initialize(object menuBar)
    {
        // Idempotent. A second call would otherwise add the menus twice and subscribe the click
        // handler twice.
        if (IsActive)
        {
            return;
        }

        try
        {
            // The parameter is typed object so the interface doesn't reference Hermes. A different
            // type throws here, is logged, and leaves IsActive false.
            _menuBar = (NativeMenuBar)menuBar;
            BuildMenus(_menuBar);
            _menuBar.ItemClicked += HandleItemClicked;
            IsActive = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Native menus could not be initialised; the app runs without them");
        }
    }

    public void SetItemEnabled(string itemId, bool enabled)
    {
        // Unknown ids are ignored, and so is any call made before Initialize succeeds.
        if (_menuBar?.TryGetItem(itemId, out var item) == true && item is not null)
        {
            item.IsEnabled = enabled;
        }
    }

    public void SetItemChecked(string itemId, bool isChecked)
    {
        if (_menuBar?.TryGetItem(itemId, out var item) == true && item is not null)
        {
            item.IsChecked = isChecked;
        }
    }

    public void RebuildSessionsMenu(IReadOnlyList<NativeSessionMenuData> sessions)
    {
        // No-op until Initialize has set the menu bar.
        if (_menuBar is null)
        {
            return;
        }

        try
        {
            // A changed session list means a full rebuild: drop Sessions and
            // Help and re-add them at the end, so Help stays the last menu.
            _menuBar.RemoveMenu(SessionsMenu);
            // Help is removed too, so it can be re-added after Sessions and stay last.
            _menuBar.RemoveMenu(HelpMenu);
            AddSessionsMenu(_menuBar, sessions);
            AddHelpMenu(_menuBar);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The Sessions menu could not be rebuilt");
        }
    }

    private void HandleItemClicked(string itemId)
    {
        // Dropping the click is the right behaviour. The channel is unbounded,
        // so this only returns false once the writer side has been completed.
        _clicks.Writer.TryWrite(itemId);
    }

    private void BuildMenus(NativeMenuBar menuBar)
    {
        // App menu.
        menuBar.AppMenu
            .AddItem("About Cerberus", "app.about", null, "top")
            .AddSeparator("after-about")
            .AddItem("Settings...", "app.settings", static item =>
            {
                if (OperatingSystem.IsMacOS())
                {
                    item.WithAccelerator("Cmd+,");
                }
            })
            .AddItem("Check for Updates", "app.checkForUpdates")
            .AddSeparator();

        // File.
        menuBar.AddMenu("File", menu =>
        {
            menu.AddItem("Open Folder...", "file.openFolder", static item => item.WithAccelerator("Ctrl+O"));
            menu.AddSeparator();
            // Disabled items start greyed out; the shell enables them through SetItemEnabled once
            // they apply.
            menu.AddItem("New Run", "file.newRun", static item => item.WithAccelerator("Ctrl+N").WithEnabled(false));
            menu.AddItem("New Session", "file.newSession", static item => item.WithEnabled(false));
            menu.AddItem("New Plan", "file.newPlan", static item => item.WithEnabled(false));
            menu.AddItem("New Task", "file.newTask", static item => item.WithEnabled(false));
            menu.AddItem("New Worktree", "file.newWorktree", static item => item.WithEnabled(false));
            menu.AddSeparator();
            menu.AddItem("Save", "file.save", static item => item.WithAccelerator("Ctrl+S").WithEnabled(false));
            menu.AddItem("Reload from Disk", "file.reload", static item => item.WithEnabled(false));
            menu.AddItem("Generate Tasks from Plan", "file.generateTasks", static item => item.WithEnabled(false));
        });

        // View.
        menuBar.AddMenu("View", menu =>
        {
            menu.AddItem("Dashboard", "view.dashboard");
            menu.AddItem("Runs", "view.runs");
            // View's "Sessions" item shares its label with the top-level Sessions menu but has its
            // own id, view.sessions.
            menu.AddItem(SessionsMenu, "view.sessions");
            menu.AddItem("Tasks", "view.tasks");
            menu.AddItem("Plans", "view.plans");
            menu.AddItem("Worktrees", "view.worktrees");
            menu.AddItem("Agents", "view.agents");
            menu.AddItem("Workspace", "view.workspace");
            menu.AddSeparator();
            menu.AddItem("Rendered Markdown", "view.renderedMarkdown", static item => item.WithChecked(true).WithEnabled(false));
        });

        // Workspace.
        menuBar.AddMenu("Workspace", menu =>
        {
            menu.AddItem("New Workspace...", "workspace.new");
            menu.AddItem("Open Workspace...", "workspace.open");
            menu.AddSeparator();
            menu.AddItem("Add Folder...", "workspace.addFolder", static item => item.WithEnabled(false));
            menu.AddItem("Rename Workspace...", "workspace.rename", static item => item.WithEnabled(false));
            menu.AddSeparator();
            menu.AddItem("Close Workspace", "workspace.close", static item => item.WithEnabled(false));
        });

        // Sessions, populated by RebuildSessionsMenu once data lands.
        AddSessionsMenu(menuBar, []);

        // Help.
        AddHelpMenu(menuBar);
    }

    private void AddHelpMenu(NativeMenuBar menuBar)
    {
        menuBar.AddMenu(HelpMenu, menu =>
        {
            menu.AddItem("Report an Issue...", "help.reportIssue");
            // The License item is only added when licensing is enabled. Rebuilds read the same
            // options, so the Help menu stays consistent.
            if (_licensing.Enabled)
            {
                menu.AddItem("License...", "help.license");
            }
        });
    }

    private static void AddSessionsMenu(
        NativeMenuBar menuBar,
        IReadOnlyList<NativeSessionMenuData> sessions)
    {
        menuBar.AddMenu(SessionsMenu, menu =>
        {
            menu.AddItem("All Sessions", "sessions.all");
            // The separator only appears when at least one session follows "All Sessions".
            if (sessions.Count > 0)
            {
                menu.AddSeparator();
            }

            foreach (var session in sessions)
            {
                // The label is name plus status, for example "build (Running)". Item ids come from
                // SessionMenuItems, not from this label.
                menu.AddSubmenu(
                    $"{session.Name} ({session.Status})",
                    submenu => AddSessionItems(submenu, session));
            }
        });
    }

    private static void AddSessionItems(Hermes.Menu.NativeMenu submenu, NativeSessionMenuData session)
    {
        SessionMenuAction? previous = null;
        foreach (var action in SessionMenuItems.ActionsFor(session.Status))
        {
            // A separator goes after the Open action and before the Delete action, so Open and
            // Delete each sit in their own group.
            if (previous == SessionMenuAction.Open
                || action == SessionMenuAction.Delete)
            {
                submenu.AddSeparator();
            }

            submenu.AddItem(
                SessionMenuItems.LabelFor(action),
                SessionMenuItems.IdFor(session.SessionId, action));

            previous = action;
        }
    }
}

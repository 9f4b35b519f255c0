// Stand-in for outside code (Hermes native menus): keeps the menu tree the app builds; HermesTitleBar renders it as a
// row of menus and reports clicks through NativeMenuBar.ItemClicked.
namespace Hermes.Menu;

public sealed class NativeMenuItem
{
    private readonly NativeMenuBar _bar;
    private bool _enabled = true;
    private bool _checked;

    internal NativeMenuItem(NativeMenuBar bar, string label, string id, NativeMenu? submenu = null, bool separator = false)
    {
        _bar = bar;
        Label = label;
        Id = id;
        Submenu = submenu;
        IsSeparator = separator;
    }

    public string Id { get; }
    public string Label { get; }
    public string? Accelerator { get; private set; }
    public bool IsSeparator { get; }
    public NativeMenu? Submenu { get; }

    public bool IsEnabled
    {
        get => _enabled;
        set { _enabled = value; _bar.NotifyChanged(); }
    }

    public bool IsChecked
    {
        get => _checked;
        set { _checked = value; _bar.NotifyChanged(); }
    }

    public NativeMenuItem WithAccelerator(string accelerator)
    {
        Accelerator = accelerator;
        return this;
    }

    public NativeMenuItem WithEnabled(bool enabled)
    {
        IsEnabled = enabled;
        return this;
    }

    public NativeMenuItem WithChecked(bool isChecked)
    {
        IsChecked = isChecked;
        return this;
    }
}

public sealed class NativeMenu
{
    private readonly NativeMenuBar _bar;
    private readonly List<NativeMenuItem> _items = [];

    internal NativeMenu(NativeMenuBar bar, string label)
    {
        _bar = bar;
        Label = label;
    }

    public string Label { get; }

    public IReadOnlyList<NativeMenuItem> Items
    {
        get
        {
            lock (_bar.Sync)
            {
                return [.. _items];
            }
        }
    }

    /// <summary>Adds an item; <paramref name="position"/> "top" puts it first, anything else appends.</summary>
    public NativeMenu AddItem(string label, string id, Action<NativeMenuItem>? configure = null, string? position = null)
    {
        var item = new NativeMenuItem(_bar, label, id);
        configure?.Invoke(item);
        return Add(item, position == "top");
    }

    public NativeMenu AddSeparator(string? id = null) =>
        Add(new NativeMenuItem(_bar, string.Empty, id ?? "separator-" + Guid.NewGuid().ToString("N"), separator: true));

    public NativeMenu AddSubmenu(string label, Action<NativeMenu> configure)
    {
        var submenu = new NativeMenu(_bar, label);
        configure(submenu);
        return Add(new NativeMenuItem(_bar, label, "submenu-" + Guid.NewGuid().ToString("N"), submenu));
    }

    internal NativeMenuItem? Find(string id)
    {
        foreach (var item in Items)
        {
            if (item.Id == id)
            {
                return item;
            }

            if (item.Submenu?.Find(id) is { } found)
            {
                return found;
            }
        }

        return null;
    }

    private NativeMenu Add(NativeMenuItem item, bool first = false)
    {
        lock (_bar.Sync)
        {
            _items.Insert(first ? 0 : _items.Count, item);
        }
        _bar.NotifyChanged();
        return this;
    }
}

public sealed class NativeMenuBar
{
    private readonly List<NativeMenu> _menus = [];

    public NativeMenuBar(string appMenuLabel = "App")
    {
        AppMenu = new NativeMenu(this, appMenuLabel);
    }

    internal Lock Sync { get; } = new();

    /// <summary>The application menu, always first.</summary>
    public NativeMenu AppMenu { get; }

    /// <summary>The application menu followed by the added menus, in order.</summary>
    public IReadOnlyList<NativeMenu> Menus
    {
        get
        {
            lock (Sync)
            {
                return [AppMenu, .. _menus];
            }
        }
    }

    /// <summary>Raised with the item id when a menu item is clicked.</summary>
    public event Action<string>? ItemClicked;

    /// <summary>Raised when the menu tree or an item's state changes.</summary>
    public event Action? Changed;

    public void AddMenu(string label, Action<NativeMenu> configure)
    {
        var menu = new NativeMenu(this, label);
        configure(menu);
        lock (Sync)
        {
            _menus.Add(menu);
        }
        NotifyChanged();
    }

    public void RemoveMenu(string label)
    {
        lock (Sync)
        {
            _menus.RemoveAll(m => m.Label == label);
        }
        NotifyChanged();
    }

    public bool TryGetItem(string id, out NativeMenuItem? item)
    {
        item = Menus.Select(m => m.Find(id)).FirstOrDefault(found => found is not null);
        return item is not null;
    }

    /// <summary>The user picked an item: raises <see cref="ItemClicked"/> for an enabled, non-separator item.</summary>
    public void Click(string id)
    {
        if (TryGetItem(id, out var item) && item is { IsEnabled: true, IsSeparator: false, Submenu: null })
        {
            ItemClicked?.Invoke(id);
        }
    }

    internal void NotifyChanged() => Changed?.Invoke();
}

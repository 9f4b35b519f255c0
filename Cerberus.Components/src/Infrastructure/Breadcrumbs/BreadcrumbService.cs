/*
 * Builds the breadcrumb trail from the current navigation address. The path is split into
 * segments, and each segment gets a label from the known-name table, a "New Plan" special case, a
 * capitalised form of the segment itself, or a name looked up by id in sessions, shell plans or
 * worktree names. It raises BreadcrumbsChanged when the location or the worktree names change, so
 * subscribers can re-read Breadcrumbs. Dispose removes both handlers that the constructor
 * attached.
 */
using Cerberus.Components.Plans;
using Cerberus.Components.Shell;
using Cerberus.Components.Theme;
using Cerberus.Components.Worktrees;
using Cerberus.Core.Sessions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;

namespace Cerberus.Components.Infrastructure.Breadcrumbs;

/// <summary>
/// Core owned breadcrumb source. Segments are read from the current navigation
/// address and names borrow currently available state from the owning domains.
/// </summary>
public sealed class BreadcrumbService : IDisposable
{
    private const string DashboardSegment = "dashboard";

    private const string SessionsSegment = "sessions";

    private const string RunsSegment = "runs";

    private const string PlansSegment = "plans";

    private const string NewSegment = "new";

    private const string WorktreesSegment = "worktrees";

    /// <summary>
    /// The lookup ignores case and is checked before every other rule, so a segment such as "Plans"
    /// always gets its fixed label.
    /// </summary>
    private static readonly Dictionary<string, string> KnownSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        [DashboardSegment] = "Dashboard",
        ["agents"] = "Agents",
        ["tasks"] = "Tasks",
        [PlansSegment] = "Plans",
        [WorktreesSegment] = "Worktrees",
        [SessionsSegment] = "Sessions",
        [RunsSegment] = "Runs"
    };

    private readonly NavigationManager _navigation;

    private readonly ISessionManager _sessions;

    private readonly ShellDataState _shellData;

    private readonly WorktreeNames _worktreeNames;

    public event Action? BreadcrumbsChanged;

    /// <summary>
    /// Nothing is cached. Each read parses the current URI again, so values from sessions and plans
    /// are as fresh as the moment of the read.
    /// </summary>
    public IReadOnlyList<BreadcrumbItem> Breadcrumbs => Build(_navigation.Uri);

    public BreadcrumbService(NavigationManager navigation, ISessionManager sessions, ShellDataState shellData, WorktreeNames worktreeNames)
    {
        _navigation = navigation;
        _sessions = sessions;
        _shellData = shellData;
        _worktreeNames = worktreeNames;

        _navigation.LocationChanged += OnLocationChanged;
        _worktreeNames.NamesChanged += OnWorktreeNamesChanged;
    }

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e) => BreadcrumbsChanged?.Invoke();

    private void OnWorktreeNamesChanged() => BreadcrumbsChanged?.Invoke();

    private IReadOnlyList<BreadcrumbItem> Build(string location)
    {
        // AbsolutePath drops the query and fragment, and removing empty entries turns "/a//b/"
        // into ["a","b"]. This means every segment has at least one character.
        var segments = new Uri(location).AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);

        // Both "/" and "/dashboard" produce only the home crumb, marked as current.
        var isDashboard = segments.Length == 0 ||
            (segments.Length == 1 && segments[0].Equals(DashboardSegment, StringComparison.OrdinalIgnoreCase));

        var items = new List<BreadcrumbItem>
        {
            new(string.Empty, "/dashboard", isDashboard, CerberusIcons.Home)
        };

        if (isDashboard)
            return items;

        for (var i = 0; i < segments.Length; i++)
        {
            var name = DescribeSegment(segments, i);

            // A segment whose id is not found is skipped, but it still counts toward the hrefs of
            // later segments. For example, /sessions/{unknown id} gives Home and Sessions, and
            // Sessions then becomes current below.
            if (name is not null)
                items.Add(new BreadcrumbItem(name, HrefFor(segments, i), i == segments.Length - 1));
        }

        // Every item defaults to link color, so the current one needs explicit emphasis.
        var last = items[^1];
        items[^1] = new BreadcrumbItem(last.Text, last.Href, true, last.Icon);

        return items;
    }

    private string? DescribeSegment(string[] segments, int index)
    {
        var segment = segments[index];
        var previous = index > 0 ? segments[index - 1] : null;

        if (KnownSegments.TryGetValue(segment, out var known))
            return known;

        // This rule is reached only because "new" is not in the known table.
        if (IsSegment(previous, PlansSegment) && IsSegment(segment, NewSegment))
            return "New Plan";

        // Any other non-GUID segment is capitalised, so "settings" becomes "Settings".
        if (!Guid.TryParse(segment, out var id))
            return char.ToUpperInvariant(segment[0]) + segment[1..];

        // A null result, such as a session that no longer exists, drops the crumb.
        if (IsSegment(previous, SessionsSegment) || IsSegment(previous, RunsSegment))
            return _sessions.GetSessions().FirstOrDefault(s => s.Id == id)?.Name;

        if (IsSegment(previous, PlansSegment))
            return _shellData.Plans.FirstOrDefault(p => p.Id == id)?.Title;

        if (IsSegment(previous, WorktreesSegment))
            return _worktreeNames.Find(id);

        // A GUID that follows any other segment is left out of the trail.
        return null;
    }

    // Worktree ids are internal, so a worktree crumb always opens that worktree's changes.
    private static string HrefFor(string[] segments, int index) =>
        index > 0 && IsSegment(segments[index - 1], WorktreesSegment) && Guid.TryParse(segments[index], out var id)
            ? WorktreeRoutes.Changes(id)
            : "/" + string.Join('/', segments.Take(index + 1));

    /// <summary>
    /// The first segment has a null previous segment, so it never matches.
    /// </summary>
    private static bool IsSegment(string? segment, string name) =>
        segment is not null && segment.Equals(name, StringComparison.OrdinalIgnoreCase);

    public void Dispose()
    {
        _navigation.LocationChanged -= OnLocationChanged;
        _worktreeNames.NamesChanged -= OnWorktreeNamesChanged;
    }
}

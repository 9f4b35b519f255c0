/*
 * Shows a home button that is active only while the current route is the dashboard, and navigates
 * there when clicked while inactive. It subscribes to location changes in OnInitialized and
 * unsubscribes in Dispose, re-rendering on each change so the active state follows navigation.
 */
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shell;

/// <summary>
/// Home button with a dashboard route in this shell.
/// </summary>
public partial class HomeNavButton : ComponentBase, IDisposable
{
    private const string DashboardRoute = "dashboard";

    [Inject] private NavigationManager Nav { get; set; } = null!;

    private bool IsActive => CurrentPath().Equals(DashboardRoute, StringComparison.OrdinalIgnoreCase);

    private string CurrentPath()
    {
        var absolute = Nav.Uri;
        var relative = Nav.ToBaseRelativePath(absolute);
        // Drops any query or fragment, then trims slashes, so "dashboard/?tab=1" still counts as
        // active.
        var cut = relative.IndexOfAny(['?', '#']);
        return (cut >= 0 ? relative[..cut] : relative).Trim('/');
    }

    protected override void OnInitialized()
    {
        Nav.LocationChanged += OnLocationChanged;
    }

    private void OnLocationChanged(object? sender, Microsoft.AspNetCore.Components.Routing.LocationChangedEventArgs e)
    {
        StateHasChanged();
    }

    private void HandleClick()
    {
        if (IsActive)
            return;

        Nav.NavigateTo('/' + DashboardRoute);
    }

    public void Dispose()
    {
        Nav.LocationChanged -= OnLocationChanged;
    }
}

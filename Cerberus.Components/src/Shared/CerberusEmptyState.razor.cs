/*
 * Holds the parameters of a Blazor empty-state component: a required icon and title, plus an
 * optional description and child content.
 */
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shared;

public partial class CerberusEmptyState
{
    [Parameter, EditorRequired]
    public string Icon { get; set; } = string.Empty;

    [Parameter, EditorRequired]
    public string Title { get; set; } = string.Empty;

    [Parameter]
    public string? Description { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }
}

/*
 * Renders a workspace dropdown whose last option, valued Guid.Empty, stands for creating a new
 * workspace, and shows a name field only while that option is selected. It holds no state of its
 * own. The parent supplies Value and NewWorkspaceName and must write the values reported through
 * ValueChanged and NewWorkspaceNameChanged back into them, or neither the selection nor the field
 * will change.
 */
using Cerberus.Core.Workspaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Mythetech.Framework.Components.Input;

namespace Cerberus.Components.Plans;

/// <summary>
/// Workspace <c>MtSelect</c> with an in-picker "New workspace…" sentinel
/// (<see cref="Guid.Empty"/>) that reveals a name field. Pure controlled
/// component.
/// </summary>
public class PlanWorkspacePicker : ComponentBase
{
    /// <summary>
    /// A real workspace whose Id is Guid.Empty could not be told apart from this sentinel. Because
    /// a Guid defaults to Guid.Empty, a parent that never sets Value starts with the new-workspace
    /// option selected and the name field shown.
    /// </summary>
    public static readonly Guid NewWorkspace = Guid.Empty;

    [Parameter] public Guid Value { get; set; }
    [Parameter] public EventCallback<Guid> ValueChanged { get; set; }

    [Parameter] public EventCallback<string> NewWorkspaceNameChanged { get; set; }

    [Parameter] public IReadOnlyList<Workspace> Workspaces { get; set; } = Array.Empty<Workspace>();

    [Parameter] public string NewWorkspaceName { get; set; } = string.Empty;

    /// <summary>
    /// Used only as a placeholder hint when "New workspace…" is selected.
    /// </summary>
    [Parameter] public string PlanTitle { get; set; } = string.Empty;

    /// <summary>
    /// Sequence numbers are fixed literals so that Blazor's diff can match elements between
    /// renders. The text field uses 18 onward because 10 to 17 belong to the option fragment.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "plan-workspace-picker");
        builder.AddAttribute(2, "b-tbkwrqhxp9");

        builder.OpenComponent<MtSelect<Guid>>(3);
        builder.AddComponentParameter(4, "Value", Value);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create(this, ValueChanged));
        builder.AddComponentParameter(6, "Label", "Workspace");
        builder.AddComponentParameter(7, "ListClass", "pa-1");
        builder.AddComponentParameter(8, "Class", "plan-workspace-field");
        builder.AddAttribute(9, "ChildContent", (RenderFragment)RenderWorkspaceOptions);
        builder.CloseComponent();

        // The name field's placeholder is the plan title, so an empty name shows that title as a
        // hint.
        if (Value == NewWorkspace)
        {
            builder.OpenComponent<MtTextField<string>>(18);
            builder.AddComponentParameter(19, "Value", NewWorkspaceName);
            builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create(this, NewWorkspaceNameChanged));
            builder.AddComponentParameter(21, "Label", "Workspace name");
            builder.AddComponentParameter(22, "Placeholder", PlanTitle);
            builder.AddComponentParameter(23, "Class", "plan-workspace-field");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    private void RenderWorkspaceOptions(RenderTreeBuilder options)
    {
        // Options keep the order of Workspaces, and with an empty list only the new-workspace
        // option is offered. Each item reuses the same sequence numbers, which Blazor allows
        // inside loops.
        foreach (var workspace in Workspaces)
        {
            options.OpenComponent<MtSelectItem<Guid>>(10);
            options.AddComponentParameter(11, "Value", workspace.Id);
            options.AddAttribute(12, "ChildContent", (RenderFragment)(content => content.AddContent(13, workspace.Name)));
            options.CloseComponent();
        }

        // Added after the loop so the new-workspace option is always last.
        options.OpenComponent<MtSelectItem<Guid>>(14);
        options.AddComponentParameter(15, "Value", NewWorkspace);
        options.AddAttribute(16, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(17, "New workspace…")));
        options.CloseComponent();
    }
}

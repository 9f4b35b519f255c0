/*
 * Shows two icon buttons that switch the injected TasksViewState between the board and table
 * views. Each click calls State.SetKind with its own kind. The button whose kind matches
 * State.Kind is drawn in the primary colour, so the current view reads as active.
 */
using Cerberus.Components.Theme;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Mythetech.Framework.Components.Buttons;

namespace Cerberus.Components.Tasks;

public class TasksViewToggle : ComponentBase
{
    [Inject]
    private TasksViewState State { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButtonGroup>(0);
        builder.AddComponentParameter(1, "Size", Size.Small);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<MtIconButton>(4);
            group.AddComponentParameter(5, "Icon", CerberusIcons.BoardView);
            group.AddComponentParameter(6, "Tooltip", "Board view");
            group.AddComponentParameter(7, "Size", Size.Small);
            // The colour is computed at render time, so it reflects the state as of this
            // component's latest render.
            group.AddComponentParameter(8, "Color", State.Kind == TasksViewKind.Board ? Color.Primary : Color.Default);
            // Because the callback is created with this component as its receiver, the component
            // renders again after the click and updates both colours.
            group.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create(this, () => State.SetKind(TasksViewKind.Board)));
            group.CloseComponent();

            group.OpenComponent<MtIconButton>(11);
            group.AddComponentParameter(12, "Icon", CerberusIcons.ListView);
            group.AddComponentParameter(13, "Tooltip", "Table view");
            group.AddComponentParameter(14, "Size", Size.Small);
            group.AddComponentParameter(15, "Color", State.Kind == TasksViewKind.Table ? Color.Primary : Color.Default);
            group.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create(this, () => State.SetKind(TasksViewKind.Table)));
            group.CloseComponent();
        }));
        builder.CloseComponent();
    }
}

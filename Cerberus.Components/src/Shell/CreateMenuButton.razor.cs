/*
 * Holds a create-menu button's parameters: a caller-supplied disabled flag and the injected
 * message bus.
 */
using Cerberus.Components.Create.Commands;
using Mythetech.Framework.Infrastructure.MessageBus;
using Microsoft.AspNetCore.Components;

namespace Cerberus.Components.Shell;

public partial class CreateMenuButton : ComponentBase
{
    [Parameter] public bool Disabled { get; set; }
    [Inject] private IMessageBus MessageBus { get; set; } = null!;
}

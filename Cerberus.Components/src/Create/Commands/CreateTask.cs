using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Create.Commands;

/// <summary>Open the advanced Task creation route.</summary>
public sealed record CreateTask;

using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Create.Commands;

/// <summary>Open the existing New Run dialog.</summary>
public sealed record CreateRun;

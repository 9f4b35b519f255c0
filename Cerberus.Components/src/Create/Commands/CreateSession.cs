using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Create.Commands;

/// <summary>Open the lightweight Session creation dialog.</summary>
public sealed record CreateSession;

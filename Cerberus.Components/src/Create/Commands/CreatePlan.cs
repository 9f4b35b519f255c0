using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Create.Commands;

/// <summary>Open the advanced Plan creation route.</summary>
public sealed record CreatePlan;

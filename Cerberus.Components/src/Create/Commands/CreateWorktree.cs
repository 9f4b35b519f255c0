using Mythetech.Framework.Infrastructure.MessageBus;

namespace Cerberus.Components.Create.Commands;

/// <summary>Open the New Worktree dialog.</summary>
public sealed record CreateWorktree;

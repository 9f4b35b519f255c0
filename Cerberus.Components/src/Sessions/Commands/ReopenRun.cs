namespace Cerberus.Components.Sessions.Commands;

/// <summary>Reverts a Promote mark. The follow-up message is required for the audit trail.</summary>
public sealed record ReopenRun(Guid RunId, string Message);

namespace Cerberus.Components.Sessions.Commands;

/// <summary>Marks a run as the operator's chosen best take.</summary>
public sealed record PromoteRun(Guid RunId);

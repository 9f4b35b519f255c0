namespace Cerberus.Core.Runs.Events;

/// <summary>
/// A run stopped making changes. Which way it went is said rather than implied.
/// </summary>
public sealed record RunFinishedEvent(Guid RunId, string Name, RunFinish Finish);

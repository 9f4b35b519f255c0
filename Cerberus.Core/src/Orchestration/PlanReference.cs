namespace Cerberus.Core.Orchestration;

/// <summary>
/// The plan a task belongs to, named in its prompt so the agent can read it for context.
/// </summary>
/// <param name="Title">The plan's title.</param>
/// <param name="Path">Where the plan's file is.</param>
public sealed record PlanReference(string Title, string Path);

namespace Cerberus.Core.Terminals;

/// <summary>
/// What a hosted terminal runs: the command plus where and with what environment.
/// </summary>
/// <remarks>
/// The event carries the launch rather than the workspace so the same event
/// can host terminals in different places; the workspace and agent are
/// captured when the planner builds the command.
///
/// The environment is set only when a subscriber has an opinion about it.
/// Inheriting the full host environment sounds neutral, but agent CLIs
/// authenticate from settings files rather than environment variables: an
/// ambient <c>ANTHROPIC_API_KEY</c> overrides configured credentials.
/// </remarks>
public sealed record TerminalLaunch(
    string WorkingDirectory,
    string Command,
    IReadOnlyDictionary<string, string>? Environment = null);

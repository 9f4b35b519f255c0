namespace Cerberus.Core.Verify;

/// <summary>A check the repository's files suggest; <paramref name="Source"/> is the file it came from.</summary>
public sealed record SuggestedCheck(string Name, string Command, string? Source);

namespace Cerberus.Core.Runs.CommandLine;

/// <summary>
/// Words that tell an agent what is wrong and what to do about it.
/// </summary>
public sealed class CommandLineToolRefusedException(string message) : Exception(message);

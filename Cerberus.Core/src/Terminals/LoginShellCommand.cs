namespace Cerberus.Core.Terminals;

/// <summary>
/// A command assembled for immediate execution by a login shell: a file path, program and
/// arguments, and whether those arguments are already a quoted command string.
/// </summary>
public sealed record LoginShellCommand(string App, string[] CommandLine, bool Verbatim = false);

/*
 * Assembles one space-joined command string for the claude CLI from optional parts: a session or
 * resume flag, a system-prompt file, an MCP config, extra directories and a trailing prompt. Build
 * fixes the argument order. ClaudeConversation supplies the session flag text, which Build places
 * right after the executable.
 */
using System.Collections.Generic;
using System.Linq;
using Mythetech.Framework.Infrastructure.Shell;

namespace Cerberus.Components.Terminals;

/// <summary>
/// Builds the <c>claude</c> CLI command line used by the embedded terminals, quoting every
/// path and the prompt for the current platform.
/// </summary>
public static class ClaudeCommandLine
{
    /// <summary>
    /// Environment variable name for additional directories whose <c>CLAUDE.md</c> the CLI should load.
    /// </summary>
    public const string AdditionalDirectoriesClaudeMd = "CLAUDE_CODE_ADDITIONAL_DIRECTORIES_CLAUDE_MD";

    public const string Kickoff = "Start the planning session.";

    private const string DefaultCommand = "claude";

    public static string Build(
        IEnumerable<string> additionalDirectories,
        ClaudeConversation? conversation = null,
        string? mcpConfigFile = null,
        string? prepromptFile = null,
        string? prompt = null,
        string? command = null)
    {
        string[] conversationArgs = conversation is null
            ? Array.Empty<string>()
            : new[] { conversation.Argument };

        string[] prepromptArgs = prepromptFile is null
            ? Array.Empty<string>()
            : new[] { "--append-system-prompt-file " + ShellQuoting.QuotePlatform(prepromptFile) };

        // A config file adds two arguments: the quoted file and an --allowedTools entry for
        // mcp__cerberus.
        string[] mcpArgs = mcpConfigFile is null
            ? Array.Empty<string>()
            : new[] { "--mcp-config " + ShellQuoting.QuotePlatform(mcpConfigFile), "--allowedTools mcp__cerberus" };

        // This sequence is lazy and is read once by AddRange below. An empty sequence adds no
        // --add-dir flags, and a null one makes Select throw.
        var directoryArgs = additionalDirectories.Select(dir => "--add-dir " + ShellQuoting.QuotePlatform(dir));

        // The -- ends option parsing, so a prompt that starts with a dash is passed as text. A
        // null, empty or whitespace prompt adds nothing.
        string[] promptArgs = string.IsNullOrWhiteSpace(prompt)
            ? Array.Empty<string>()
            : new[] { "--", ShellQuoting.QuotePlatform(prompt) };

        // The executable is inserted as-is, without quoting, and null or whitespace falls back to
        // claude.
        var executable = string.IsNullOrWhiteSpace(command) ? DefaultCommand : command;

        var parts = new List<string> { executable };
        parts.AddRange(conversationArgs);
        parts.AddRange(prepromptArgs);
        parts.AddRange(mcpArgs);
        parts.AddRange(directoryArgs);
        parts.AddRange(promptArgs);

        return string.Join(' ', parts);
    }
}

public sealed record ClaudeConversation(Guid Id, bool IsResume)
{
    public static ClaudeConversation Start(Guid id) => new(id, IsResume: false);

    public static ClaudeConversation Resume(Guid id) => new(id, IsResume: true);

    /// <summary>
    /// For example, Start(id) yields --session-id and Resume(id) yields --resume, each followed by
    /// the Guid in its default hyphenated form.
    /// </summary>
    public string Argument => IsResume ? $"--resume {Id}" : $"--session-id {Id}";
}

using Mythetech.Agents.Protocols.ClaudeCode;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// Asks Claude Code's own transcript storage where a conversation lives.
/// </summary>
/// <remarks>
/// This goes through the transcript reader rather than the harness home
/// directly, which would leak Claude paths into Core.
/// </remarks>
internal sealed class ClaudeTranscripts : IClaudeTranscripts
{
    /// <summary>
    /// The id is formatted with the default Guid format, for example 3f2a...-... with hyphens,
    /// before the path is looked up.
    /// </summary>
    public bool Exists(string workingDirectory, Guid conversationId) =>
        File.Exists(ClaudeTranscriptReader.GetTranscriptPath(workingDirectory, conversationId.ToString()));
}

namespace Cerberus.Core.Terminals;

/// <summary>
/// Reads the transcripts the Claude Code CLI keeps for its own sessions.
///
/// These live under the *user's* profile directory (<c>~/.claude/projects</c>), not under
/// the workspace. Workspaces are disposable and routinely reset — checks assume that, and
/// the work branch is what gets committed — so a transcript stored next to the code would
/// not survive the first such reset. Keeping them here is what lets a task resume its
/// conversation around a reset.
///
/// Whether a conversation exists on disk is a question about the filesystem: the file is
/// the thing being resumed, so the file is what gets checked.
/// </summary>
public interface IClaudeTranscripts
{
    /// <summary>
    /// Whether a saved Claude conversation exists for this directory and agent.
    ///
    /// Checked rather than assumed: passing <c>--resume</c> for an id with no transcript
    /// refuses to start, and the launch that was meant to continue the work would not
    /// happen at all.
    /// </summary>
    bool Exists(string workingDirectory, Guid conversationId);
}

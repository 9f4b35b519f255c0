using Mythetech.Agents.Approvals;
using Mythetech.Framework.Infrastructure.Settings;

namespace Cerberus.Core.Agents.Services;

/// <summary>
/// Evaluates the live setting rather than the one captured when the runtime was built, so the
/// shell gates and the Settings screen cannot drift apart.
/// </summary>
/// <remarks>
/// File access is always allowed: only one session holds the project open at a time, and a single
/// agent only ever sees its own worktree.
/// </remarks>
internal sealed class SettingsAwareToolApprovalEvaluator(ISettingsProvider settingsProvider)
    : IAgentToolApprovalEvaluator
{
    /// <summary>
    /// Guards the cached pair, because Evaluate can be called from several agents at once.
    /// </summary>
    private readonly object _lock = new();
    private string? _cachedText;
    private ShellCommandPatterns? _patterns;

    public AgentToolApprovalDecision Evaluate(AgentToolRequest request, AgentToolApprovalContext context) =>
        request.Kind switch
        {
            AgentToolKind.File => AgentToolApprovalDecision.Allow,
            AgentToolKind.Shell =>
                Patterns().Matches(request.Command, context.WorkingDirectory)
                    ? AgentToolApprovalDecision.Allow
                    : AgentToolApprovalDecision.Ask,
            _ => AgentToolApprovalDecision.Ask,
        };

    private ShellCommandPatterns Patterns()
    {
        // Read on every call so an edit on the Settings screen takes effect on the very next
        // command.
        var text = settingsProvider.GetSettings<AgentSettings>()?.AutoApprovePatterns ?? string.Empty;
        lock (_lock)
        {
            // Rebuilt only when the text changes; an unchanged setting reuses the parsed patterns.
            if (_patterns is null || !string.Equals(_cachedText, text, StringComparison.Ordinal))
            {
                _cachedText = text;
                _patterns = new ShellCommandPatterns(text);
            }
            return _patterns;
        }
    }
}

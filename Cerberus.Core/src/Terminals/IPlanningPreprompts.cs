namespace Cerberus.Core.Terminals;

/// <summary>
/// Stores the preprompt a planning terminal starts with.
/// </summary>
public interface IPlanningPreprompts
{
    /// <summary>Saves the preprompt for the terminal with <paramref name="terminalKey"/>,
    /// optionally with what is to be planned, and returns what was stored.</summary>
    Task<string> SaveAsync(string terminalKey, string preprompt, string? whatToPlan = null, CancellationToken ct = default);
}

namespace Cerberus.Core.Terminals;

/// <summary>
/// The tools a planning agent is connected to.
/// </summary>
public interface IPlanningTools
{
    /// <summary>
    /// Returns what the planning agent is to be pointed at for its tools.
    /// </summary>
    Task<string> ConnectAsync(CancellationToken ct = default);
}

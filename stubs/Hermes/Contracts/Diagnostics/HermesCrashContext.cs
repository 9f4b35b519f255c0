// Stand-in for outside code (Hermes diagnostics contracts): what is known about an intercepted crash.
namespace Hermes.Contracts.Diagnostics;

public sealed record HermesCrashContext(
    Exception? Exception,
    string Source,
    bool IsTerminating,
    string? ProductName,
    string? ProductVersion)
{
    public DateTime Time { get; init; } = DateTime.UtcNow;
}

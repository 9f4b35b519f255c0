// Stand-in for outside code (Mythetech.Framework smoke tests): the headless smoke-run flag and check contract.
namespace Mythetech.Framework.Infrastructure.Smoke;

public interface ISmokeTestContext
{
    /// <summary>True while the app runs headless to prove it starts (a smoke run).</summary>
    bool IsEnabled { get; }
}

/// <summary>Set <see cref="IsEnabled"/> before the app starts when the run is a smoke run.</summary>
public sealed class SmokeTestContext : ISmokeTestContext
{
    public bool IsEnabled { get; set; }
}

public interface ISmokeCheck
{
    string Name { get; }
    TimeSpan Timeout => TimeSpan.FromSeconds(30);
    Task RunAsync(CancellationToken cancellationToken);
}

// Stand-in for outside code (Hermes diagnostics): intercepts unhandled and unobserved exceptions in this process.
using Hermes.Contracts.Diagnostics;

namespace Hermes.Diagnostics;

public static class HermesCrashInterceptor
{
    private static readonly Lock Sync = new();
    private static bool _enabled;

    public static string? ProductName { get; set; }
    public static string? ProductVersion { get; set; }
    public static Action<HermesCrashContext>? OnCrash { get; set; }

    public static void Enable()
    {
        lock (Sync)
        {
            if (_enabled)
            {
                return;
            }

            AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
            TaskScheduler.UnobservedTaskException += OnUnobserved;
            _enabled = true;
        }
    }

    public static void Disable()
    {
        lock (Sync)
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandled;
            TaskScheduler.UnobservedTaskException -= OnUnobserved;
            _enabled = false;
        }
    }

    private static void OnUnhandled(object? sender, UnhandledExceptionEventArgs e) =>
        Report(e.ExceptionObject as Exception, "UnhandledException", e.IsTerminating);

    private static void OnUnobserved(object? sender, UnobservedTaskExceptionEventArgs e) =>
        Report(e.Exception, "UnobservedTaskException", false);

    private static void Report(Exception? exception, string source, bool terminating)
    {
        try
        {
            OnCrash?.Invoke(new HermesCrashContext(exception, source, terminating, ProductName, ProductVersion));
        }
        catch (Exception)
        {
            // A failing crash handler must not cause a second crash.
        }
    }
}

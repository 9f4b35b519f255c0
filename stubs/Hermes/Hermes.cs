// Stand-in for outside code (Hermes native WebView host): the window is a browser tab on the local Blazor Server page,
// so OS window calls only log.
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Hermes;

public static class HermesWindow
{
    /// <summary>Set by the host once logging is built.</summary>
    public static ILogger Logger { get; set; } = NullLogger.Instance;

    /// <summary>Would raise the window of the given process; the stand-in only logs the request.</summary>
    public static void ActivateProcessWindow(int processId) =>
        Logger.LogInformation("Window activation requested for process {ProcessId} (browser-hosted; nothing to raise)", processId);
}

public static class HermesSession
{
    /// <summary>Random per process; identifies nothing beyond this run.</summary>
    public static string AnonymousSessionId { get; } = Guid.NewGuid().ToString("N");
}

/// <summary>Options for the app window; kept by the stand-in, which shows the app in a browser tab.</summary>
public sealed class HermesWindowOptions
{
    public string Title { get; set; } = "App";
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 800;
    public int MinWidth { get; set; }
    public int MinHeight { get; set; }
    public bool CenterOnScreen { get; set; }
    public bool DevToolsEnabled { get; set; }
    public bool ContextMenuEnabled { get; set; }
    public bool CustomTitleBar { get; set; }
    public string WindowStateKey { get; set; } = string.Empty;
}

/// <summary>The app's window.</summary>
public sealed class WebViewWindow(HermesWindowOptions options)
{
    /// <summary>The window of this process, set when the app is built.</summary>
    public static WebViewWindow? Current { get; internal set; }

    public HermesWindowOptions Options { get; } = options;

    /// <summary>The address the window's page is served at, once running.</summary>
    public string? Url { get; internal set; }

    /// <summary>Raised with true when the window gains the focus and false when it loses it (the page's focus).</summary>
    public event Action<bool>? FocusChanged;

    internal void ReportFocus(bool focused) => FocusChanged?.Invoke(focused);
}

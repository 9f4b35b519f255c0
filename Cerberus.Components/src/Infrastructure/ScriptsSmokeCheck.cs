/*
 * Smoke check that confirms required JavaScript libraries loaded in the WebView. It waits for each
 * listed global through the guard service, one after another. It collects every failure instead of
 * stopping at the first, then throws one exception naming all the missing scripts. With two
 * scripts at eight seconds each, the worst case is sixteen seconds, inside the twenty-second
 * Timeout.
 */
using Mythetech.Framework.Infrastructure.Smoke;
using Mythetech.Framework.Infrastructure.Guards;
using Microsoft.JSInterop;

namespace Cerberus.Components.Infrastructure;

public sealed class ScriptsSmokeCheck : ISmokeCheck
{
    public ScriptsSmokeCheck(IJsGuardService guards, IJSRuntime js)
    {
        _guards = guards;
        _js = js;
    }

    public string Name => "cerberus/scripts";

    public TimeSpan Timeout => TimeSpan.FromSeconds(20);

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var missing = new List<string>();
        foreach (var (global, description) in Scripts)
        {
            var loaded = await _guards.WaitForReadyAsync(
                _js,
                global,
                GuardTimeout);

            if (!loaded)
            {
                missing.Add(description);
            }
        }

        if (missing.Count > 0)
        {
            throw new InvalidOperationException(
                $"Scripts did not load in the WebView: {string.Join("; ", missing)}");
        }
    }

    private static readonly TimeSpan GuardTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Global is the name passed to the guard service; Description appears only in the failure
    /// message.
    /// </summary>
    private static readonly (string Global, string Description)[] Scripts =
    [
        ("xterm", "Xterm, for the planning terminal"),
        ("easymde", "EasyMDE, for the plan and task editor")
    ];
    private IJsGuardService _guards;
    private IJSRuntime _js;
}

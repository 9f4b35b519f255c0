// Stand-in for outside code (Mythetech.Framework guards): waits for a script global in the page.
using Microsoft.JSInterop;

namespace Mythetech.Framework.Infrastructure.Guards;

public interface IJsGuardService
{
    /// <summary>Polls until <c>window[globalName]</c> exists; false if it does not within <paramref name="timeout"/>.</summary>
    Task<bool> WaitForReadyAsync(IJSRuntime js, string globalName, TimeSpan timeout);
}

public sealed class JsGuardService : IJsGuardService
{
    public async Task<bool> WaitForReadyAsync(IJSRuntime js, string globalName, TimeSpan timeout)
    {
        var check = $"typeof window[{System.Text.Json.JsonSerializer.Serialize(globalName)}] !== 'undefined'";
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            try
            {
                if (await js.InvokeAsync<bool>("eval", check)) return true;
            }
            catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException) { }
            if (DateTime.UtcNow >= deadline) return false;
            await Task.Delay(TimeSpan.FromMilliseconds(200));
        }
    }
}

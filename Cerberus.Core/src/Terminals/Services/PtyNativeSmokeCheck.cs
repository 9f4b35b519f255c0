using System.Runtime.InteropServices;
using Mythetech.Framework.Infrastructure.Smoke;
using Porta.Pty;

namespace Cerberus.Core.Terminals.Services;

/// <summary>
/// Fails the smoke run when porta-pty cannot bind its native library.
/// </summary>
/// <remarks>
/// Planning spawns the agent CLI in a PTY, so a missing or unportable
/// libporta_pty turns the feature into a silent blank terminal. Probing the
/// library here fails the smoke run instead, naming the binary that did not
/// load. Windows is skipped.
/// </remarks>
internal sealed class PtyNativeSmokeCheck : ISmokeCheck
{
    internal const string LibraryName = "libporta_pty";

    public string Name => "cerberus/pty";

    public Task RunAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            return Task.CompletedTask;
        }

        // The library is looked up the way the porta-pty assembly would look it up, so the smoke
        // run loads the same binary the terminal would.
        if (!NativeLibrary.TryLoad(LibraryName, typeof(PtyProvider).Assembly, null, out var library))
        {
            throw new DllNotFoundException(
                $"{LibraryName} did not load, so the planning terminal cannot start");
        }

        // The handle is freed so the probe keeps no extra reference.
        NativeLibrary.Free(library);
        return Task.CompletedTask;
    }
}

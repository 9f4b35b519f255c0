namespace Cerberus.Core.Storage;

/// <summary>
/// Blocks a newer-than-supported intake file before any migrator or repository touches it.
/// Desktop calls this once at startup, ahead of workspace restore, session load, checks and
/// any row or artefact sweep — which is why it is Core's rather than the desktop's: the rest
/// of that ordering is Core's, and Core's contract tests need to be able to build a runtime
/// that holds it.
/// </summary>
public interface IStorageVersionGate
{
    /// <summary>Returns only when every probed intake file is current or absent.</summary>
    Task EnsureCurrentAsync();
}

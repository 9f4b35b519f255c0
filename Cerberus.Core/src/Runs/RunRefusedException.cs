namespace Cerberus.Core.Runs;

using System;

/// <summary>
/// The launcher declined to start the run, as opposed to starting it and
/// having it fail.
/// </summary>
public sealed class RunRefusedException : Exception
{
    /// <summary>
    /// Callers can tell a refusal from a run failure by catching this type.
    /// </summary>
    public RunRefusedException(string message) : base(message)
    {
    }
}

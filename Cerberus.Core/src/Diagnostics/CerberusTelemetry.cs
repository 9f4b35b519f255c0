using System.Diagnostics;

namespace Cerberus.Core.Diagnostics;

/// <summary>
/// The OpenTelemetry contract for Cerberus's own instrumentation. The
/// `Cerberus.Agents` source carries the agent spans, and an embedding host
/// subscribes to it by name.
/// </summary>
public static class CerberusTelemetry
{
    public const string AgentsSourceName = "Cerberus.Agents";

    /// <summary>
    /// Spans from this source are recorded only when a listener subscribes to AgentsSourceName.
    /// </summary>
    internal static readonly ActivitySource Agents = new(AgentsSourceName);
}

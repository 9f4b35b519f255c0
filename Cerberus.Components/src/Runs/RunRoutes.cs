namespace Cerberus.Components.Runs;

/// <summary>Single source of truth for the runs routes.</summary>
public static class RunRoutes
{
    public const string List = "/runs";

    /// <summary>
    /// Builds the single-run route under the List prefix, e.g. "/runs/{runId}".
    /// </summary>
    public static string For(Guid runId) => $"/runs/{runId}";
}

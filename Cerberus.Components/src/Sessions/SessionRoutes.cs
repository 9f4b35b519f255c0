namespace Cerberus.Components.Sessions;

/// <summary>Single source of truth for the session routes.</summary>
public static class SessionRoutes
{
    public static string For(Guid sessionId) => $"/sessions/{sessionId}";

    /// <summary>The landing page; with a project id it opens that repo's landing, e.g. "/sessions/{id}/land/{projectId}".</summary>
    public static string Land(Guid sessionId, Guid? projectId = null) =>
        projectId is { } repo ? $"/sessions/{sessionId}/land/{repo}" : $"/sessions/{sessionId}/land";
}

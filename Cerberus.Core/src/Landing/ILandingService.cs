/*
 * Lands a session's work by pull request, push or local merge: lists the choices, previews a
 * method, runs it, tells whether a landing is under way, and pushes again.
 */
namespace Cerberus.Core.Landing;

public interface ILandingService
{
    Task<IReadOnlyList<LandingChoice>> GetChoicesAsync(Guid sessionId, Guid projectId, CancellationToken ct = default);

    Task<LandingPreview> PreviewAsync(Guid sessionId, Guid projectId, LandingMethod method, CancellationToken ct = default);

    bool IsLanding(Guid sessionId, Guid projectId);

    Task<LandingResult> LandAsync(Guid sessionId, Guid projectId, LandingMethod method, CancellationToken ct = default);

    Task<LandingResult> PushAgainAsync(Guid sessionId, Guid projectId, CancellationToken ct = default);
}

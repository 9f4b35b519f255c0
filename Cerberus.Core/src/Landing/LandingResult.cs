/*
 * Outcome of landing a session: an error on failure, or optionally a URL to open, the landing
 * record and a message.
 */
namespace Cerberus.Core.Landing;

public sealed record LandingResult(bool Succeeded, string? Error, string? OpenUrl = null,
    SessionLanding? Landing = null, string? Message = null)
{
    public static LandingResult Fail(string error) => new(false, error);
}

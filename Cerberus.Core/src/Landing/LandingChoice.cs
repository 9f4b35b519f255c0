/*
 * Pairs a landing method with its availability and reason, and previews landed and dropped items
 * for a target.
 */
namespace Cerberus.Core.Landing;

public sealed record LandingChoice(LandingMethod Method, bool Available, string? Reason = null);

public sealed record LandingPreview(string Target, IReadOnlyList<string> Landed,
    IReadOnlyList<string> Dropped);
